using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Works out from which cells a building entrance is entered. A building-entry transition
    /// names its primary source approach cell and any additional ones, each next to the facade
    /// cell; every such approach that stands on a walkable cell is selected. Map Y grows to the
    /// south, so "N" means the approach cell is at Y - 1 of the facade.
    /// </summary>
    public static class ArenaBuildingEntranceApproachResolverV01
    {
        public const string Authority = "ARENA_BUILDING_ENTRANCE_SOURCE_APPROACH_V01";

        public sealed class Resolution
        {
            public string TransitionId { get; init; } = "";
            public IReadOnlyList<ArenaBuildingEntranceApproachV01> Candidates { get; init; } = Array.Empty<ArenaBuildingEntranceApproachV01>();
            public IReadOnlyList<ArenaBuildingEntranceApproachV01> SelectedApproaches { get; init; } = Array.Empty<ArenaBuildingEntranceApproachV01>();
        }

        /// <summary>Where the thin interaction proxy in front of a facade goes, in map-local cell units.</summary>
        public readonly record struct ProxyPlacement(double CenterX, double CenterY, bool RotateQuarterTurn);

        /// <summary>
        /// One approach per building entrance of the package (all levels): its primary source
        /// approach when that is selected, otherwise its first selected approach.
        /// </summary>
        public static IReadOnlyList<ArenaBuildingEntranceApproachV01> ResolveAll(ArenaNormalizedMapPackage package)
            => ResolveAll(package, null).Values
                .Select(value => value.SelectedApproaches[0])
                .ToArray();

        /// <summary>
        /// Every building entrance of the level (all levels when levelId is null) that has at
        /// least one selected approach, keyed by transition id.
        /// </summary>
        public static IReadOnlyDictionary<string, Resolution> ResolveAll(ArenaNormalizedMapPackage package, string levelId)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            var result = new Dictionary<string, Resolution>(StringComparer.Ordinal);
            foreach (var transition in package.LevelTransitions)
            {
                if (transition.BuildingAccess == null || transition.SourceApproachX == null || transition.SourceApproachY == null) continue;
                if (levelId != null && !string.Equals(transition.LevelId, levelId, StringComparison.Ordinal)) continue;
                var resolution = Resolve(package, transition);
                if (resolution.SelectedApproaches.Count != 0) result[transition.TransitionId] = resolution;
            }
            return result;
        }

        public static Resolution Resolve(ArenaNormalizedMapPackage package, ArenaNormalizedTransition transition)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (transition == null) throw new ArgumentNullException(nameof(transition));
            var cells = package.CellRegistry
                .Where(value => string.Equals(value.LevelId, transition.LevelId, StringComparison.Ordinal))
                .ToDictionary(value => (value.X, value.Y));
            var sources = new List<(int X, int Y)>();
            if (transition.SourceApproachX is int primaryX && transition.SourceApproachY is int primaryY)
                sources.Add((primaryX, primaryY));
            if (transition.AdditionalSourceApproaches != null)
                sources.AddRange(transition.AdditionalSourceApproaches.Select(value => (value.X, value.Y)));
            var candidates = new List<ArenaBuildingEntranceApproachV01>();
            foreach (var (x, y) in sources.Distinct())
            {
                int deltaX = transition.X - x;
                int deltaY = transition.Y - y;
                // Only the four cells sharing a side with the facade can approach it.
                if (Math.Abs(deltaX) + Math.Abs(deltaY) != 1) continue;
                string direction = deltaY == 1 ? "N" : deltaX == -1 ? "E" : deltaY == -1 ? "S" : "W";
                candidates.Add(new ArenaBuildingEntranceApproachV01
                {
                    TransitionId = transition.TransitionId,
                    LevelId = transition.LevelId,
                    Direction = direction,
                    DeltaX = deltaX,
                    DeltaY = deltaY,
                    SourceX = transition.X,
                    SourceY = transition.Y,
                    FacadeX = transition.X,
                    FacadeY = transition.Y,
                    ApproachX = x,
                    ApproachY = y,
                    SourceToApproachDistance = Math.Abs(deltaX) + Math.Abs(deltaY),
                    FacadeCellId = cells.TryGetValue((transition.X, transition.Y), out var facade) ? facade.CellId : "",
                    ApproachCellId = cells.TryGetValue((x, y), out var approach) ? approach.CellId : "",
                    Authority = Authority,
                });
            }
            return new Resolution
            {
                TransitionId = transition.TransitionId,
                Candidates = candidates,
                SelectedApproaches = candidates
                    .Where(value => cells.TryGetValue((value.ApproachX, value.ApproachY), out var cell) && !cell.Solid)
                    .ToArray(),
            };
        }

        /// <summary>
        /// The proxy stands on the approach side of the facade wall: half the wall thickness, the
        /// separation and half the proxy depth out from the facade cell's centre. East and west
        /// faces turn the proxy a quarter turn.
        /// </summary>
        public static ProxyPlacement ResolveProxyPlacement(
            ArenaBuildingEntranceApproachV01 approach,
            float wallThickness,
            float proxyDepth,
            float wallSeparation)
        {
            if (approach == null) throw new ArgumentNullException(nameof(approach));
            double offset = wallThickness * 0.5 + wallSeparation + proxyDepth * 0.5;
            return new ProxyPlacement(
                approach.FacadeX - approach.DeltaX * offset,
                approach.FacadeY - approach.DeltaY * offset,
                approach.Direction is "E" or "W");
        }

        /// <summary>
        /// Leaving the building puts the player back on the centre of the approach cell, facing
        /// away from the door: north 256, east 128, south 0, west 384 (512 steps per turn, north
        /// is -Z).
        /// </summary>
        public static ArenaBuildingReturnPlacementV01 ResolveReciprocalReturnPlacement(
            int approachX,
            int approachY,
            string direction,
            string approachCellId)
        {
            return new ArenaBuildingReturnPlacementV01(
                approachCellId ?? "",
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(approachX),
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(approachY),
                FacingAwayFromFacadeHeading512(direction));
        }

        /// <summary>The heading (512 steps per turn) of someone on the given approach side looking away from the facade.</summary>
        public static int FacingAwayFromFacadeHeading512(string direction) => direction switch
        {
            "N" => 256,
            "E" => 128,
            "S" => 0,
            "W" => 384,
            _ => throw new InvalidOperationException("BUILDING_ENTRANCE_DIRECTION_UNSUPPORTED:" + direction),
        };

        public static ArenaBuildingReturnPlacementV01 ResolveReciprocalReturnPlacement(ArenaBuildingEntranceApproachV01 approach)
        {
            if (approach == null) throw new ArgumentNullException(nameof(approach));
            return ResolveReciprocalReturnPlacement(approach.ApproachX, approach.ApproachY, approach.Direction, approach.ApproachCellId);
        }
    }
}
