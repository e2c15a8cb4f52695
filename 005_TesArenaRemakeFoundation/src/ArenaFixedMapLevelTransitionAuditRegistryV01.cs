/*
 * Holds a summary of level-transition markers across a set of maps, plus a Validate method that
 * throws InvalidDataException at the first failed check. Validate checks, in order: the fixed
 * identity strings and a 64-hex-digit hash; the map count and the uniqueness of map and location
 * ids; that the top-level totals agree with both the marker list and the per-map sums; that
 * pairing is still reported as pending everywhere; each marker's fields; and that each map's
 * summary matches the markers carrying its id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

public sealed record ArenaFixedMapLevelTransitionAuditRegistryV01(
    string Schema,
    string Result,
    string CompilerId,
    string GlobalBsaSha256,
    int BindingCount,
    int MapCount,
    int LevelCount,
    int LevelUpMarkerCount,
    int LevelDownMarkerCount,
    int MarkerCount,
    string PairingDisposition,
    IReadOnlyList<ArenaFixedMapLevelTransitionMapAuditV01> Maps,
    IReadOnlyList<ArenaFixedMapLevelTransitionSourceMarkerV01> Markers)
{
    public void Validate()
    {
        // Uri.IsHexDigit accepts both upper and lower case, so the hash check ignores case; 64 hex
        // digits is the length of a SHA-256 digest.
        if (Schema != "ARENA_FIXED_MAP_LEVEL_TRANSITION_SOURCE_AUDIT_V01" ||
            Result != "PASS" ||
            CompilerId != "ARENA_FIXED_MAP_LEVEL_TRANSITION_COMPILER_V01" ||
            GlobalBsaSha256.Length != 64 ||
            !GlobalBsaSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Fixed-map level-transition audit identity is invalid.");
        // Ordinal comparison means ids that differ only in case count as distinct.
        if (BindingCount != 16 ||
            MapCount != BindingCount ||
            Maps.Count != MapCount ||
            Maps.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != MapCount ||
            Maps.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != MapCount)
            throw new InvalidDataException("Fixed-map level-transition audit map denominator is invalid.");
        // For example, if two maps report 3 and 2 markers, MarkerCount must be 5, and Markers must
        // hold exactly five entries whose LevelUp and LevelDown split matches the per-map sums.
        if (LevelCount != Maps.Sum(value => value.LevelCount) ||
            LevelUpMarkerCount != Markers.Count(value => value.Kind == "LevelUp") ||
            LevelDownMarkerCount != Markers.Count(value => value.Kind == "LevelDown") ||
            MarkerCount != Markers.Count ||
            MarkerCount != LevelUpMarkerCount + LevelDownMarkerCount ||
            Maps.Sum(value => value.MarkerCount) != MarkerCount ||
            Maps.Sum(value => value.LevelUpMarkerCount) != LevelUpMarkerCount ||
            Maps.Sum(value => value.LevelDownMarkerCount) != LevelDownMarkerCount)
            throw new InvalidDataException("Fixed-map level-transition audit count reconciliation failed.");
        if (PairingDisposition != "SOURCE_MARKERS_ENUMERATED_DESTINATION_PAIRING_PENDING" ||
            Maps.Any(value => value.PairingDisposition != PairingDisposition))
            throw new InvalidDataException("Fixed-map level-transition audit prematurely claims destination pairing.");
        // Coordinates and level index must be non-negative, the directive must match the kind, and
        // Authority must be null, empty or whitespace.
        if (Markers.Select(value => value.MarkerId).Distinct(StringComparer.Ordinal).Count() != MarkerCount ||
            Markers.Any(value =>
                value.Kind is not ("LevelUp" or "LevelDown") ||
                value.Directive != (value.Kind == "LevelUp" ? "*LEVELUP" : "*LEVELDOWN") ||
                value.NumericMifSha256.Length != 64 ||
                !value.NumericMifSha256.All(Uri.IsHexDigit) ||
                value.InfSha256.Length != 64 ||
                !value.InfSha256.All(Uri.IsHexDigit) ||
                value.LevelIndex < 0 ||
                value.X < 0 ||
                value.Y < 0 ||
                value.SourceLayer != "MAP1" ||
                value.SourceKind != "Wall" ||
                string.IsNullOrWhiteSpace(value.SourceAssetId) ||
                !string.IsNullOrWhiteSpace(value.Authority)))
            throw new InvalidDataException("Fixed-map level-transition audit contains an invalid source marker.");
        foreach (var map in Maps)
        {
            // Map ids are distinct and the per-map counts sum to Markers.Count, so passing this
            // loop proves every marker belongs to exactly one map.
            var markers = Markers.Where(value => value.MapId == map.MapId).ToArray();
            // A map with LevelCount 3 allows marker level indexes 0 to 2 only.
            if (markers.Length != map.MarkerCount ||
                markers.Count(value => value.Kind == "LevelUp") != map.LevelUpMarkerCount ||
                markers.Count(value => value.Kind == "LevelDown") != map.LevelDownMarkerCount ||
                markers.Any(value => value.LevelIndex >= map.LevelCount))
                throw new InvalidDataException("Fixed-map level-transition audit map summary does not own its markers.");
        }
    }
}
