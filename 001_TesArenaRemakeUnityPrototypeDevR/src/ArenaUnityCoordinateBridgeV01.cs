/*
 * Converts positions and directions between Unity space under a map root transform and Arena's
 * integer unit grid. The map-local and world conversions use the shared ArenaCoordinateBridgeV01
 * for the scalar work, mapping Unity x and z to Arena X and Y; the height is passed through
 * separately. World inputs first go through the root's inverse transform. The quantized Arena
 * point is then checked against neighbouring points, so that a world position produced from Arena
 * units converts back to those same units. Every public world-space method validates the root and
 * checks inputs and results for NaN or infinity.
 */
using System;
using TesArenaRemake.Foundation;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public static class ArenaUnityCoordinateBridgeV01
    {
        /// <summary>
        /// Smallest determinant magnitude accepted for the root's local-to-world matrix; at or
        /// below this the transform is treated as collapsed and cannot be reliably inverted.
        /// </summary>
        private const float DegenerateTransformTolerance = 1.0E-08F;
        /// <summary>
        /// Only x and z take part; the map-local height is dropped because Arena units are
        /// two-dimensional.
        /// </summary>
        public static ArenaCoordinateBridgePointV01 UnityMapLocalToArenaUnits(Vector3 mapLocalPosition) => ArenaCoordinateBridgeV01.UnityMapLocalToArenaUnits(mapLocalPosition.x, mapLocalPosition.z);
        /// <summary>
        /// Height is not an Arena quantity, so the caller supplies the map-local y directly.
        /// </summary>
        public static Vector3 ArenaUnitsToUnityMapLocal(int arenaX, int arenaY, float mapLocalY) => new((float)ArenaCoordinateBridgeV01.ArenaUnitsToUnityMapLocal(arenaX), mapLocalY, (float)ArenaCoordinateBridgeV01.ArenaUnitsToUnityMapLocal(arenaY));
        public static ArenaCoordinateBridgePointV01 UnityWorldToArenaUnits(Transform mapRoot, Vector3 worldPosition)
        {
            RequireMapRoot(mapRoot); RequireFinite(worldPosition, nameof(worldPosition));
            // The inverse transform can overflow for large inputs even when the root is finite, so
            // the local result is checked too.
            var local = mapRoot.InverseTransformPoint(worldPosition); RequireFinite(local, "mapLocalPosition");
            // Quantizing alone can land one unit short because of float rounding in the transform,
            // so the result is refined against neighbouring points.
            var quantized = UnityMapLocalToArenaUnits(local); return RecoverExactCanonicalWorldRoundTrip(mapRoot, worldPosition, local, quantized);
        }
        public static Vector3 ArenaUnitsToUnityWorld(Transform mapRoot, int arenaX, int arenaY, float mapLocalY)
        {
            RequireMapRoot(mapRoot); var world = mapRoot.TransformPoint(ArenaUnitsToUnityMapLocal(arenaX, arenaY, mapLocalY));
            RequireFinite(world, "worldPosition"); return world;
        }
        public static Vector3 ArenaUnitsToUnityWorldPreservingMapLocalY(Transform mapRoot, int arenaX, int arenaY, Vector3 currentWorldPosition)
        {
            RequireMapRoot(mapRoot); RequireFinite(currentWorldPosition, nameof(currentWorldPosition));
            // Reads the current height in map space, so a moved object keeps its height above the
            // map even when the root is rotated or scaled.
            var mapLocalY = mapRoot.InverseTransformPoint(currentWorldPosition).y;
            return ArenaUnitsToUnityWorld(mapRoot, arenaX, arenaY, mapLocalY);
        }
        public static ArenaCoordinateBridgeCellV01 ArenaUnitsToCell(int arenaX, int arenaY) => ArenaCoordinateBridgeV01.ArenaUnitsToCell(new ArenaCoordinateBridgePointV01(arenaX, arenaY));
        /// <summary>
        /// Goes through the refined Arena point, so cell lookup agrees with UnityWorldToArenaUnits.
        /// </summary>
        public static Vector2Int UnityWorldToCell(Transform mapRoot, Vector3 worldPosition) { var cell = ArenaCoordinateBridgeV01.ArenaUnitsToCell(UnityWorldToArenaUnits(mapRoot, worldPosition)); return new Vector2Int(cell.X, cell.Y); }
        public static Vector3 CanonicalCellSubcellToUnityMapLocal(int cellX, int cellY, double subcellX, double subcellY, float mapLocalY)
        { var p = ArenaCoordinateBridgeV01.CanonicalCellSubcellToArenaUnits(cellX, cellY, subcellX, subcellY); return ArenaUnitsToUnityMapLocal(p.X, p.Y, mapLocalY); }
        public static Vector3 CanonicalCellSubcellToUnityWorld(Transform mapRoot, int cellX, int cellY, double subcellX, double subcellY, float mapLocalY)
        {
            var p = ArenaCoordinateBridgeV01.CanonicalCellSubcellToArenaUnits(cellX, cellY, subcellX, subcellY); return ArenaUnitsToUnityWorld(mapRoot, p.X, p.Y, mapLocalY);
        }
        /// <summary>
        /// Unity's direction transforms apply rotation only, not scale or translation, so the
        /// result keeps the input's length.
        /// </summary>
        public static Vector3 UnityWorldDirectionToMapLocal(Transform mapRoot, Vector3 worldDirection) { RequireMapRoot(mapRoot); RequireFinite(worldDirection, nameof(worldDirection)); var local = mapRoot.InverseTransformDirection(worldDirection); RequireFinite(local, "mapLocalDirection"); return local; }
        public static Vector3 UnityMapLocalDirectionToWorld(Transform mapRoot, Vector3 mapLocalDirection) { RequireMapRoot(mapRoot); RequireFinite(mapLocalDirection, nameof(mapLocalDirection)); var world = mapRoot.TransformDirection(mapLocalDirection); RequireFinite(world, "worldDirection"); return world; }
        /// <summary>
        /// Tests the three neighbours (X+1,Y), (X,Y+1) and (X+1,Y+1) of the quantized point. It
        /// keeps one only if converting it back to world space reproduces worldPosition bit for
        /// bit. Among the matches it picks the one nearest the recovered map-local x/z. If no
        /// neighbour matches, the quantized point is returned unchanged. The quantized point itself
        /// is not re-tested.
        /// </summary>
        private static ArenaCoordinateBridgePointV01 RecoverExactCanonicalWorldRoundTrip(
            Transform mapRoot,
            Vector3 worldPosition,
            Vector3 recoveredMapLocal,
            ArenaCoordinateBridgePointV01 quantized)
        {
            var best = quantized;
            var bestDistance = double.PositiveInfinity;
            for (var xOffset = 0; xOffset <= 1; xOffset++)
            {
                // Skips the +1 step when it would overflow int.
                if (xOffset == 1 && quantized.X == int.MaxValue)
                {
                    continue;
                }

                var candidateX = quantized.X + xOffset;
                for (var yOffset = 0; yOffset <= 1; yOffset++)
                {
                    // The zero offset is the quantized point, which is already the fallback in
                    // best.
                    if (xOffset == 0 && yOffset == 0)
                    {
                        continue;
                    }

                    if (yOffset == 1 && quantized.Y == int.MaxValue)
                    {
                        continue;
                    }

                    var candidateY = quantized.Y + yOffset;
                    var candidateMapLocal = ArenaUnitsToUnityMapLocal(
                        candidateX,
                        candidateY,
                        recoveredMapLocal.y);
                    var regeneratedWorld = mapRoot.TransformPoint(candidateMapLocal);
                    // Exact float comparison is intended: only a neighbour that regenerates the
                    // identical world vector counts.
                    if (!ExactlyEqual(regeneratedWorld, worldPosition))
                    {
                        continue;
                    }

                    var dx = (double)candidateMapLocal.x - recoveredMapLocal.x;
                    var dz = (double)candidateMapLocal.z - recoveredMapLocal.z;
                    // Squared distance is enough for choosing the minimum; the comparison is done
                    // in double to avoid float rounding between close candidates.
                    var distance = dx * dx + dz * dz;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = new ArenaCoordinateBridgePointV01(candidateX, candidateY);
                    }
                }
            }

            return best;
        }

        private static bool ExactlyEqual(Vector3 left, Vector3 right) =>
            left.x == right.x
            && left.y == right.y
            && left.z == right.z;

        private static void RequireMapRoot(Transform mapRoot)
        {
            // Unity's overloaded == also treats a destroyed Transform as null.
            if (mapRoot == null) { throw new InvalidOperationException("ARENA_COORDINATE_BRIDGE_MAP_ROOT_REQUIRED"); }
            var matrix = mapRoot.localToWorldMatrix;
            for (var row = 0; row < 4; row++)
            {
                for (var column = 0; column < 4; column++)
                {
                    var value = matrix[row, column];
                    if (float.IsNaN(value) || float.IsInfinity(value)) { throw new InvalidOperationException("ARENA_COORDINATE_BRIDGE_MAP_ROOT_NONFINITE"); }
                }
            }
            var determinant = matrix.determinant;
            // A near-zero determinant means a zero scale or a flattened axis, where
            // InverseTransformPoint cannot recover a unique local position.
            if (float.IsNaN(determinant) || float.IsInfinity(determinant) || Mathf.Abs(determinant) <= DegenerateTransformTolerance)
            {
                throw new InvalidOperationException("ARENA_COORDINATE_BRIDGE_MAP_ROOT_DEGENERATE");
            }
        }
        private static void RequireFinite(Vector3 value, string parameterName)
        {
            if (float.IsNaN(value.x) || float.IsInfinity(value.x) || float.IsNaN(value.y) || float.IsInfinity(value.y) || float.IsNaN(value.z) || float.IsInfinity(value.z))
            {
                throw new ArgumentOutOfRangeException(parameterName, "ARENA_COORDINATE_BRIDGE_REQUIRES_FINITE_VECTOR");
            }
        }
    }
}
