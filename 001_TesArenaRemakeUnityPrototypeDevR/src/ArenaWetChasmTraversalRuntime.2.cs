/*
 * Builds and queries per-cell water, chasm, climb and raised-platform data for one map level, so
 * callers can test a world position and find a climbable exit. Configure filters a normalized map
 * package into sorted public arrays that Unity serializes, and EnsureIndex lazily mirrors those
 * arrays into private hash sets and dictionaries before every query. Queries map a world point
 * into this transform's local space, estimate its cell from x and z, then compare height against
 * raised tops or floor elevations. Before indexing, EnsureIndex tries once to refill empty chasm
 * or passage arrays from a parent generator's package. Profile must be set before speed, climb or
 * exit members are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport {
    [DisallowMultipleComponent]
    public sealed class ArenaWetChasmTraversalRuntime : MonoBehaviour {
        /// <summary>
        /// Half-height of the band around a raised top that IsOnRaisedPlatformAt accepts; with a
        /// top of 1.0, local heights from 0.88 to 1.12 count as on the platform.
        /// </summary>
        public const float RaisedGroundTolerance = .12f;
        /// <summary>
        /// On a raised cell, a point counts as wet or chasm only below top minus this value; with a
        /// top of 1.0, feet at 0.97 are supported and feet at 0.95 are not.
        /// </summary>
        public const float RaisedWetSupportTolerance = .04f;
        /// <summary>
        /// Runtime lookups mirroring the public arrays below; they are not serialized and are
        /// rebuilt by EnsureIndex whenever any count differs from its array length.
        /// </summary>
        private readonly HashSet<Vector2Int> chasmCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> wetCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> traversableCells =
            new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> submergedPassageCells =
            new HashSet<Vector2Int>();
        private readonly Dictionary<Vector2Int, float> floorElevations =
            new Dictionary<Vector2Int, float>();
        private readonly Dictionary<Vector2Int, float> raisedSurfaceElevations =
            new Dictionary<Vector2Int, float>();
        /// <summary>
        /// Keeps ReconcileLegacySerializedSourceState to one attempt per component instance, even
        /// when that attempt finds nothing.
        /// </summary>
        private bool legacySourceReconciliationAttempted;
        /// <summary>
        /// Persisted cell lists, each distinct and ordered by y then x; they are the source of
        /// truth that EnsureIndex copies into the lookups.
        /// </summary>
        public Vector2Int[] ChasmCells = Array.Empty<Vector2Int>();
        public Vector2Int[] WetCells = Array.Empty<Vector2Int>();
        public Vector2Int[] TraversableCells = Array.Empty<Vector2Int>();
        public Vector2Int[] SubmergedPassageCells = Array.Empty<Vector2Int>();
        /// <summary>
        /// Parallel to FloorElevationValues, index for index, with values already scaled to Unity
        /// units; unequal lengths make EnsureIndex throw.
        /// </summary>
        public Vector2Int[] FloorElevationCells = Array.Empty<Vector2Int>();
        public float[] FloorElevationValues = Array.Empty<float>();
        /// <summary>
        /// Parallel to RaisedSurfaceValues; each value is the top of the tallest raised wall in
        /// that cell, in Unity units.
        /// </summary>
        public Vector2Int[] RaisedSurfaceCells = Array.Empty<Vector2Int>();
        public float[] RaisedSurfaceValues = Array.Empty<float>();
        /// <summary>
        /// Replaced by Configure with either the single source liquid elevation or the profile's
        /// WetSurfaceY.
        /// </summary>
        public float WetSurfaceElevationY = -0.1953125f;
        public ArenaMapPresentationProfileV01 Profile;
        public string Authority =
            "ACD_1_07_GHIDRA_WET_FLAG_C39A_0010_AND_SOURCE_CHASM_CLIMB_VERTICAL_TOPOLOGY";
        public int ChasmCellCount => ChasmCells.Length;
        public int WetCellCount => WetCells.Length;
        /// <summary>
        /// Unlike the other counts, this calls EnsureIndex first, so it can refill
        /// SubmergedPassageCells from the parent generator before reporting the length.
        /// </summary>
        public int SubmergedPassageCellCount {
            get { EnsureIndex(); return SubmergedPassageCells.Length; }
        }
        public float SurfaceY => WetSurfaceElevationY;
        /// <summary>
        /// These profile-backed values throw InvalidOperationException through RequiredProfile when
        /// Profile is null.
        /// </summary>
        public float MovementSpeedMultiplier => RequiredProfile
            .SwimmingMoveSpeedMultiplier;
        public float ArgonianMovementSpeedMultiplier => RequiredProfile
            .ArgonianSwimmingMoveSpeedMultiplier;
        public float ClimbSpeed => RequiredProfile.ClimbSpeed;
        public bool AllowsJump => RequiredProfile.SwimmingAllowsJump;
        public int RaisedSurfaceCellCount => RaisedSurfaceCells.Length;
        private ArenaMapPresentationProfileV01 RequiredProfile =>
            Profile ?? throw new InvalidOperationException(
                "Wet-chasm traversal requires the Arena presentation profile.");
        /// <summary>
        /// Public access to the profile with the same null check as RequiredProfile.
        /// </summary>
        public ArenaMapPresentationProfileV01 RequiredProfileForProduct =>
            RequiredProfile;
        /// <summary>
        /// Builds the lookups when the component loads, from serialized arrays or a one-time
        /// reconciliation.
        /// </summary>
        private void Awake() { EnsureIndex(); }
        /// <summary>
        /// Replaces all data from the package for one level; activeLevelId that is null or
        /// whitespace means descriptors from every level are taken.
        /// </summary>
        public void Configure(
            ArenaNormalizedMapPackage package,
            ArenaMapPresentationProfileV01 profile,
            string activeLevelId = null) {
            // Profile is assigned before validation, so it stays set even if ValidateRequired
            // throws.
            Profile = profile;
            profile.ValidateRequired();
            var levelId = string.IsNullOrWhiteSpace(activeLevelId)
                ? null : activeLevelId;
            // Lookups are cleared because EnsureIndex only compares counts; stale sets with the
            // same sizes as the new arrays would otherwise survive.
            chasmCells.Clear();
            wetCells.Clear();
            traversableCells.Clear();
            submergedPassageCells.Clear();
            floorElevations.Clear();
            raisedSurfaceElevations.Clear();
            // Chasm cells are floor descriptors whose kind IsChasmKind accepts, deduplicated and
            // sorted row by row.
            ChasmCells = package.FloorDescriptors
                .Where(value => (levelId == null ||
                    string.Equals(value.LevelId, levelId,
                        StringComparison.Ordinal)) &&
                    ArenaNormalizedMapImporterV02.IsChasmKind(value.Kind))
                .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            // A cell is wet when any matching floor descriptor names a non-blank liquid family.
            WetCells = package.FloorDescriptors.Where(value => (levelId == null ||
                    string.Equals(value.LevelId, levelId,
                        StringComparison.Ordinal)) &&
                    !string.IsNullOrWhiteSpace(value.LiquidFamilyId))
                .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            // Each wet descriptor contributes its liquid surface elevation, or its floor elevation
            // when that is null; equal values collapse through Distinct.
            var wetElevations = package.FloorDescriptors
                .Where(value => levelId == null || string.Equals(
                    value.LevelId, levelId, StringComparison.Ordinal))
                .Where(value => !string.IsNullOrWhiteSpace(
                    value.LiquidFamilyId)).Select(
                    value => value.LiquidSurfaceElevationArenaUnits ??
                        value.FloorElevationArenaUnits)
                .Distinct().ToArray();
            // Exactly one water height per level is allowed; liquid at 2 and 3 source units gives
            // two distinct values and throws.
            if (wetElevations.Length > 1)
                throw new InvalidOperationException(
                    "WET_CHASM_MAP_HAS_MULTIPLE_SOURCE_VERTICAL_TARGETS");
            // With one height of 2 units and a scale of 0.5, the surface is 1.0; with no wet cells
            // the profile's WetSurfaceY is used.
            WetSurfaceElevationY = wetElevations.Length == 1
                ? wetElevations[0] * profile.UnityUnitsPerOriginalVerticalUnit
                : profile.WetSurfaceY;
            // Climb targets come from the cell registry: cells walkable with doors open or when
            // wet.
            TraversableCells = package.CellRegistry
                .Where(value => (levelId == null ||
                        string.Equals(value.LevelId, levelId,
                            StringComparison.Ordinal)) &&
                    (value.WalkableWhenDoorOpen || value.WalkableWhenWet))
                .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            // Passage cells are walkable only when wet, never without doors, and carry the exact
            // SUBMERGED_PASSAGE_BELOW_DRY_WALL class.
            SubmergedPassageCells = package.CellRegistry
                .Where(value => (levelId == null ||
                        string.Equals(value.LevelId, levelId,
                            StringComparison.Ordinal)) &&
                    value.WalkableWhenWet && !value.WalkableWithoutDoors &&
                    string.Equals(value.VerticalTraversalClass,
                        "SUBMERGED_PASSAGE_BELOW_DRY_WALL",
                        StringComparison.Ordinal))
                .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            // Floor elevations are not deduplicated; all descriptors for the level are kept in row
            // order.
            var floorDescriptors = package.FloorDescriptors
                .Where(value => levelId == null ||
                    string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
                .OrderBy(value => value.Y).ThenBy(value => value.X).ToArray();
            FloorElevationCells = floorDescriptors.Select(value =>
                    new Vector2Int(value.X, value.Y)).ToArray();
            FloorElevationValues = floorDescriptors.Select(value =>
                    value.FloorElevationArenaUnits *
                    profile.UnityUnitsPerOriginalVerticalUnit).ToArray();
            // Raised cells need both offset and size; the top is the largest offset plus size per
            // cell, so walls at offset 2 size 1 and offset 0 size 4 with scale 0.5 give max(1.5,
            // 2.0) = 2.0.
            var raised = package.WallDescriptors.Where(value => (levelId == null ||
                    string.Equals(value.LevelId, levelId,
                        StringComparison.Ordinal)) &&
                    string.Equals(value.Kind, "Raised",
                        StringComparison.Ordinal) &&
                    value.OriginalVerticalOffsetArenaUnits.HasValue &&
                    value.OriginalVerticalSizeArenaUnits.HasValue)
                .GroupBy(value => new Vector2Int(value.X, value.Y))
                .Select(group => (
                    group.Key,
                    group.Max(value =>
                        (value.OriginalVerticalOffsetArenaUnits.Value +
                         value.OriginalVerticalSizeArenaUnits.Value) *
                        profile.UnityUnitsPerOriginalVerticalUnit)))
                .OrderBy(value => value.Key.y).ThenBy(value => value.Key.x)
                .Select(value => (value.Key, value.Item2)).ToArray();
            // Both arrays come from the same ordered sequence, which keeps them index-aligned.
            RaisedSurfaceCells = raised.Select(value => value.Key).ToArray();
            RaisedSurfaceValues = raised.Select(value => value.Item2).ToArray();
            // Rebuilds the lookups now; with no chasm cells this can also trigger the one-time
            // parent reconciliation.
            EnsureIndex();
            // Thrown after every array is assigned, so the component keeps the new data even
            // though configuration fails.
            if (ChasmCells.Length == 0 && RaisedSurfaceCells.Length == 0)
                throw new InvalidOperationException(
                    "Traversal support was attached without normalized chasm or raised descriptors.");
        }
        /// <summary>
        /// Height is ignored; only map-local x and z choose the cell.
        /// </summary>
        public static Vector2Int EstimateCell(Vector3 mapLocalPosition) {
            var value = ArenaCoordinateBridgeV01.UnityMapLocalToCell(
                mapLocalPosition.x, mapLocalPosition.z);
            return new Vector2Int(value.X, value.Y);
        }
        /// <summary>
        /// Tests membership only, without the raised-platform height check that IsWetAt applies.
        /// </summary>
        public bool IsWetCell(int x, int y) {
            EnsureIndex();
            return wetCells.Contains(new Vector2Int(x, y));
        }
        public bool IsChasmCell(int x, int y) {
            EnsureIndex();
            return chasmCells.Contains(new Vector2Int(x, y));
        }
        public bool IsChasmAt(Vector3 worldPosition) {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            var cell = EstimateCell(local);
            if (!chasmCells.Contains(cell)) return false;
            // A chasm cell without a raised top always counts; with one, only points below top
            // minus RaisedWetSupportTolerance count.
            return !raisedSurfaceElevations.TryGetValue(cell, out var raised) ||
                   local.y < raised - RaisedWetSupportTolerance;
        }
        /// <summary>
        /// True only for chasm positions that IsWetAt rejects, by cell or by standing on a raised
        /// top.
        /// </summary>
        public bool IsDryChasmAt(Vector3 worldPosition) {
            return IsChasmAt(worldPosition) && !IsWetAt(worldPosition);
        }
        public bool IsWetAt(Vector3 worldPosition) {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            var cell = EstimateCell(local);
            if (!wetCells.Contains(cell)) return false;
            return !raisedSurfaceElevations.TryGetValue(cell, out var raised) ||
                   local.y < raised - RaisedWetSupportTolerance;
        }
        /// <summary>
        /// True only on a raised cell with local height within RaisedGroundTolerance of its top,
        /// above or below.
        /// </summary>
        public bool IsOnRaisedPlatformAt(Vector3 worldPosition) {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            return raisedSurfaceElevations.TryGetValue(EstimateCell(local), out var raised) &&
                   Mathf.Abs(local.y - raised) <= RaisedGroundTolerance;
        }
        public bool TryGetRaisedSurfaceWorldYAt(
            Vector3 worldPosition, out float surfaceWorldY) {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            if (!raisedSurfaceElevations.TryGetValue(EstimateCell(local),
                out var raised)) {
                surfaceWorldY = 0f;
                return false;
            }
            // Keeping local x and z and setting only y lets the transform's rotation and scale
            // produce the correct world height.
            local.y = raised;
            surfaceWorldY = transform.TransformPoint(local).y;
            return true;
        }
        /// <summary>
        /// Starts only from a wet cell that is not a submerged passage; unlike TryGetChasmExit, it
        /// does not require a chasm cell or test height against a raised top.
        /// </summary>
        public bool TryGetDryExit(
            Vector3 feetPosition, Vector3 desiredPlanarDirection,
            out Vector3 exitDirection, out float targetFeetY) {
            exitDirection = Vector3.zero; targetFeetY = 0f; EnsureIndex();
            var local = transform.InverseTransformPoint(feetPosition);
            var current = EstimateCell(local);
            if (!wetCells.Contains(current) || submergedPassageCells.Contains(current))
                return false;
            return TryGetChasmExitCore(
                local, current, desiredPlanarDirection,
                out exitDirection, out targetFeetY);
        }

        /// <summary>
        /// Starts only from a chasm cell that is not a passage, and not while feet are supported on
        /// that cell's raised top.
        /// </summary>
        public bool TryGetChasmExit(
            Vector3 feetPosition, Vector3 desiredPlanarDirection,
            out Vector3 exitDirection, out float targetFeetY) {
            exitDirection = Vector3.zero;
            targetFeetY = 0f;
            EnsureIndex();
            var local = transform.InverseTransformPoint(feetPosition);
            var current = EstimateCell(local);
            if (!chasmCells.Contains(current) ||
                submergedPassageCells.Contains(current) ||
                (raisedSurfaceElevations.TryGetValue(current, out var raised) &&
                 local.y >= raised - RaisedWetSupportTolerance)) {
                return false;
            }
            return TryGetChasmExitCore(
                local, current, desiredPlanarDirection,
                out exitDirection, out targetFeetY);
        }

        /// <summary>
        /// Picks the dominant axis of the desired direction, with ties going to x, and measures the
        /// distance from the feet to that cell edge at current ±0.5; at current.x 3 and feet x 3.3
        /// moving +x, toEdge is 0.2.
        /// </summary>
        private bool TryGetChasmExitCore(
            Vector3 mapLocalFeet,
            Vector2Int current,
            Vector3 desiredPlanarDirection,
            out Vector3 exitDirection,
            out float targetFeetY) {
            exitDirection = Vector3.zero;
            targetFeetY = 0f;
            var mapDirection = ArenaUnityCoordinateBridgeV01
                .UnityWorldDirectionToMapLocal(transform, desiredPlanarDirection);
            var direction = new Vector3(mapDirection.x, 0f, mapDirection.z);
            // Vertical or near-zero input has no planar direction to climb toward.
            if (direction.sqrMagnitude < .0001f) return false; direction.Normalize();
            int dx, dz; float toEdge;
            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.z)) {
                dx = direction.x >= 0 ? 1 : -1;
                dz = 0;
                toEdge = dx > 0
                    ? (current.x + .5f) - mapLocalFeet.x
                    : mapLocalFeet.x - (current.x - .5f);
            } else {
                dx = 0;
                dz = direction.z >= 0 ? 1 : -1;
                toEdge = dz > 0
                    ? (current.y + .5f) - mapLocalFeet.z
                    : mapLocalFeet.z - (current.y - .5f);
            }
            var next = new Vector2Int(current.x + dx, current.y + dz);
            // The neighbour must be traversable and not itself a chasm cell.
            if (chasmCells.Contains(next) || !traversableCells.Contains(next))
                return false;
            // Feet may be up to 0.02 past the edge or at most ClimbGatherDistance short of it.
            if (toEdge < -0.02f || toEdge > RequiredProfile.ClimbGatherDistance)
                return false;
            // exitDirection is already set here, so a false return from the elevation test below
            // still leaves it non-zero.
            exitDirection = ArenaUnityCoordinateBridgeV01
                .UnityMapLocalDirectionToWorld(
                    transform,
                    new Vector3(dx, 0f, dz))
                .normalized;
            // Both cells need known floor elevations and the neighbour must be higher; flat or
            // downward steps return false.
            if (!floorElevations.TryGetValue(next, out var nextY) ||
                !floorElevations.TryGetValue(current, out var currentY) ||
                nextY <= currentY + .000001f) return false;
            // The target keeps the feet's map-local x and z and takes the neighbour floor height,
            // then converts that point to world space.
            var targetLocal = mapLocalFeet;
            targetLocal.y = nextY;
            targetFeetY = transform.TransformPoint(targetLocal).y;
            return true;
        }
        /// <summary>
        /// Reconciliation runs first so any refilled arrays are indexed in the same call.
        /// </summary>
        private void EnsureIndex() {
            ReconcileLegacySerializedSourceState();
            // Equal counts are treated as already in sync; this cheap check is what lets every
            // query call EnsureIndex.
            if (chasmCells.Count == ChasmCells.Length &&
                wetCells.Count == WetCells.Length &&
                traversableCells.Count == TraversableCells.Length &&
                submergedPassageCells.Count == SubmergedPassageCells.Length &&
                floorElevations.Count == FloorElevationCells.Length &&
                raisedSurfaceElevations.Count == RaisedSurfaceCells.Length) return;
            // Parallel arrays must be index-aligned before they are zipped into dictionaries.
            if (FloorElevationCells.Length != FloorElevationValues.Length ||
                RaisedSurfaceCells.Length != RaisedSurfaceValues.Length)
                throw new InvalidOperationException(
                    "WET_TRAVERSAL_ELEVATION_SERIALIZATION_MISMATCH");
            chasmCells.Clear(); wetCells.Clear(); traversableCells.Clear();
            submergedPassageCells.Clear();
            floorElevations.Clear(); raisedSurfaceElevations.Clear();
            foreach (var value in ChasmCells) chasmCells.Add(value);
            foreach (var value in WetCells) wetCells.Add(value);
            foreach (var value in TraversableCells) traversableCells.Add(value);
            foreach (var value in SubmergedPassageCells) submergedPassageCells.Add(value);
            // A cell listed more than once keeps the value of its last entry.
            for (int index = 0; index < FloorElevationCells.Length; index++)
                floorElevations[FloorElevationCells[index]] =
                    FloorElevationValues[index];
            for (int index = 0; index < RaisedSurfaceCells.Length; index++)
                raisedSurfaceElevations[RaisedSurfaceCells[index]] =
                    RaisedSurfaceValues[index];
        }
        /// <summary>
        /// Refills only ChasmCells when it is empty, and SubmergedPassageCells when wet cells exist
        /// without passages, using the same filters as Configure.
        /// </summary>
        private void ReconcileLegacySerializedSourceState() {
            bool missingChasm = ChasmCells.Length == 0;
            bool missingPassage = WetCells.Length != 0 &&
                                  SubmergedPassageCells.Length == 0;
            if (legacySourceReconciliationAttempted ||
                (!missingChasm && !missingPassage)) return;
            // The flag is set before any lookup, so a missing generator or package is not retried
            // on later queries.
            legacySourceReconciliationAttempted = true;
            var generator = GetComponentInParent<NormalizedMapUnityGenerator>();
            if (generator == null) return;
            var package = generator.LoadedPackage;
            // When no package is loaded but a normalized package is assigned, it is loaded and
            // validated here.
            if (package == null && generator.NormalizedPackage != null)
                package = generator.LoadAndValidatePackage();
            if (package == null) return;
            // The generator's level id chooses the level; blank means all levels, as in Configure.
            var levelId = string.IsNullOrWhiteSpace(generator.GeneratedLevelId)
                ? null : generator.GeneratedLevelId;
            if (missingChasm) {
                ChasmCells = package
                    .FloorDescriptors
                    .Where(value => (levelId == null ||
                            string.Equals(value.LevelId, levelId, StringComparison.Ordinal)) &&
                        ArenaNormalizedMapImporterV02.IsChasmKind(value.Kind))
                    .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                    .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            }
            if (missingPassage) {
                SubmergedPassageCells = package
                    .CellRegistry.Where(value => (levelId == null ||
                            string.Equals(value.LevelId, levelId, StringComparison.Ordinal)) &&
                        value.WalkableWhenWet && !value.WalkableWithoutDoors &&
                        string.Equals(value.VerticalTraversalClass,
                            "SUBMERGED_PASSAGE_BELOW_DRY_WALL",
                            StringComparison.Ordinal))
                    .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                    .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            }
        }
    }
}
