/*
 * Validates a map load request against a package and turns it into the loader's plan, and answers
 * arrival questions about single cells. Prepare checks that the request's map and level belong to
 * the package. It resolves the arrival point, taking the request's explicit point first and
 * otherwise an anchor or cell found by AnchorPoint, then fingerprints the request together with
 * that point. The three cell predicates match floor and wall descriptors to a cell through
 * SameCell. The two saved-state predicates answer false or null unless the persistent player
 * position equals the given point.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    /// <summary>
    /// Turns a load request into the plan the map loader commits, after checking that the
    /// request names this package and one of its levels, and answers the
    /// arrival-support questions the loader asks about saved positions.
    /// </summary>
    public static class ArenaProductionMapLoaderRuntimeV01
    {
        /// <summary>
        /// Both compiler ids are constants, so every plan names the same pair whatever the package.
        /// </summary>
        public const string PackageCompilerId = "ARENA_NORMALIZED_MAP_PACKAGE_COMPILER_V02";
        public const string PresentationCompilerId = "ARENA_MAP_PRESENTATION_COMPILER_V02";

        public static ArenaProductionMapLoadPlanV01 Prepare(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            ArenaProductionMapLoadRequestV01 request,
            ArenaWorldRuntimeStateV01 world)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (manifest == null) throw new ArgumentNullException(nameof(manifest));
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (world == null) throw new ArgumentNullException(nameof(world));
            // The map id comparison is ordinal and case-sensitive; the manifest's map id is not
            // consulted.
            if (!string.Equals(package.Identity.MapId, request.MapId, StringComparison.Ordinal))
                throw new InvalidOperationException("MAP_LOAD_REQUEST_PACKAGE_MISMATCH:" + request.MapId);
            if (!package.Levels.Any(value => string.Equals(value.LevelId, request.LevelId, StringComparison.Ordinal)))
                throw new InvalidOperationException("MAP_LOAD_REQUEST_LEVEL_NOT_IN_PACKAGE:" + request.LevelId);
            // An explicit point wins outright; AnchorPoint, and its possible throw, is reached
            // only when the request carries none.
            var arrivalPoint = request.ExplicitArrivalPoint ?? AnchorPoint(package, request);
            // LocationId falls back to the manifest when the request's is null or empty.
            // RestoreExistingState is not copied into the plan; it only feeds the fingerprint.
            return new ArenaProductionMapLoadPlanV01
            {
                MapId = request.MapId,
                LocationId = string.IsNullOrEmpty(request.LocationId) ? manifest.LocationId : request.LocationId,
                PackageSha256 = request.PackageSha256,
                PackageCompilerId = PackageCompilerId,
                PresentationCompilerId = PresentationCompilerId,
                MapFamily = package.Identity.MapFamily,
                GameSessionGenerationId = request.GameSessionGenerationId,
                WorldGenerationId = request.WorldGenerationId,
                MapGenerationId = request.MapGenerationId,
                LevelId = request.LevelId,
                ArrivalAnchorId = request.ArrivalAnchorId,
                PlacePlayerAtArrival = request.PlacePlayerAtArrival,
                SuppressTransitionCellId = request.SuppressedTransitionCellId,
                ArrivalPoint = arrivalPoint,
                InputFingerprint = Fingerprint(request, arrivalPoint),
            };
        }

        /// <summary>
        /// A blocked cell still receives an arriving player when its source floor is walkable and
        /// no wall of the cell collides.
        /// </summary>
        public static bool IsSourceNonCollidingArrivalCell(ArenaNormalizedMapPackage package, ArenaNormalizedCell cell)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (cell == null) throw new ArgumentNullException(nameof(cell));
            // Both strings must match exactly, so a cell with no floor descriptor, or one whose
            // role or collision differs in case, gets false. A wall with an enabled collider on
            // the same cell also gives false.
            return package.FloorDescriptors.Any(value => SameCell(value.LevelId, value.X, value.Y, cell)
                    && string.Equals(value.Role, "FLOOR", StringComparison.Ordinal)
                    && string.Equals(value.Collision, "WALKABLE", StringComparison.Ordinal))
                && !package.WallDescriptors.Any(value => SameCell(value.LevelId, value.X, value.Y, cell) && value.ColliderEnabled);
        }

        /// <summary>The saved player stood at this point, and the cell's source floor is a chasm.</summary>
        public static bool IsSavedChasmArrivalCell(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedCell cell,
            ArenaMapPositionV01 point,
            ArenaPersistentMapStateV01 persistent)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (cell == null) throw new ArgumentNullException(nameof(cell));
            // A null persistent state, or a saved position other than this point, answers false
            // before any descriptor is read.
            if (persistent == null || persistent.PlayerPosition != point) return false;
            return package.FloorDescriptors.Any(value => SameCell(value.LevelId, value.X, value.Y, cell)
                && ArenaNormalizedMapImporterV02.IsChasmKind(value.Kind));
        }

        /// <summary>
        /// The raised platform (a "Raised" wall descriptor) of the cell the saved player stood
        /// on at this point, or null.
        /// </summary>
        public static ArenaNormalizedSurfaceDescriptor SavedRaisedArrivalSupport(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedCell cell,
            ArenaMapPositionV01 point,
            ArenaPersistentMapStateV01 persistent)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (cell == null) throw new ArgumentNullException(nameof(cell));
            if (persistent == null || persistent.PlayerPosition != point) return null;
            // SingleOrDefault gives null when the cell has no "Raised" wall and throws when it has
            // two.
            return package.WallDescriptors.SingleOrDefault(value => SameCell(value.LevelId, value.X, value.Y, cell)
                && string.Equals(value.Kind, "Raised", StringComparison.Ordinal));
        }

        /// <summary>
        /// All three arrival predicates match a descriptor to a cell through this: level id
        /// ordinally plus exact X and Y.
        /// </summary>
        private static bool SameCell(string levelId, int x, int y, ArenaNormalizedCell cell) =>
            string.Equals(levelId, cell.LevelId, StringComparison.Ordinal) && x == cell.X && y == cell.Y;

        /// <summary>The centre of the arrival anchor (or arrival cell) named by the request, in Arena units.</summary>
        private static ArenaMapPositionV01 AnchorPoint(ArenaNormalizedMapPackage package, ArenaProductionMapLoadRequestV01 request)
        {
            // Player start anchors are searched before trigger anchors, and the first match by
            // anchor id wins.
            var anchor = package.PlayerStartAnchors
                .Concat(package.TriggerAnchors)
                .FirstOrDefault(value => string.Equals(value.AnchorId, request.ArrivalAnchorId, StringComparison.Ordinal));
            if (anchor != null)
                return new ArenaMapPositionV01(
                    ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(anchor.X),
                    ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(anchor.Y));
            // When no anchor matches, the arrival id is tried as a cell id, so a request may name
            // a cell directly.
            var cell = package.CellRegistry.FirstOrDefault(value =>
                string.Equals(value.CellId, request.ArrivalAnchorId, StringComparison.Ordinal));
            if (cell != null)
                return new ArenaMapPositionV01(
                    ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cell.X),
                    ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cell.Y));
            // If neither matches, a request that places the player fails; otherwise the default
            // position is returned and still enters the plan and fingerprint.
            if (request.PlacePlayerAtArrival)
                throw new InvalidOperationException("MAP_LOAD_ARRIVAL_NOT_IN_PACKAGE:" + request.ArrivalAnchorId);
            return default;
        }

        /// <summary>SHA-256 (lower-case hex) over the request fields that decide the plan, one per line.</summary>
        private static string Fingerprint(ArenaProductionMapLoadRequestV01 request, ArenaMapPositionV01 arrivalPoint)
        {
            // string.Join writes null fields as empty strings, so a null field and an empty one
            // give the same fingerprint; the booleans print as True or False.
            var text = string.Join("\n",
                request.MapId, request.LocationId, request.LevelId, request.ArrivalAnchorId, request.PackageSha256,
                request.GameSessionGenerationId, request.WorldGenerationId, request.MapGenerationId,
                request.RestoreExistingState, request.PlacePlayerAtArrival, arrivalPoint.X, arrivalPoint.Y,
                request.SuppressedTransitionCellId);
            // Convert.ToHexString returns upper-case hex, hence the lower-casing.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
