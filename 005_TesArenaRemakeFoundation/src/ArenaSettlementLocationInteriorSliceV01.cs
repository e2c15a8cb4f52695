/*
 * A record bundles a settlement map's composite result, menu surface bindings, interior instances
 * and source records, and Validate checks it against a location plan. Validate first rejects a
 * wrong schema, identity or hash lengths other than 64, any map id differing from the plan, or
 * duplicate ids under ordinal comparison. It then checks each interior against its source record,
 * throwing InvalidDataException tagged with the plan's map id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

public sealed record ArenaSettlementLocationInteriorSliceV01(
    string Schema,
    string SourceSessionIdentity,
    string GlobalBsaSha256,
    string ParentMapId,
    ArenaSettlementCompositeResultV01 Composite,
    IReadOnlyList<ArenaSettlementMenuSurfaceBindingV01> MenuSurfaces,
    IReadOnlyList<ArenaSettlementInteriorInstanceV01> InteriorInstances,
    IReadOnlyList<ArenaWorldMapSourceRecordV01> SourceRecords)
{
    public const string SchemaId = "ARENA_SETTLEMENT_LOCATION_INTERIOR_SLICE_V01";

    public void Validate(ArenaSettlementLocationPlanV01 plan)
    {
        if (Schema != SchemaId ||
            SourceSessionIdentity.Length != 64 ||
            GlobalBsaSha256.Length != 64 ||
            ParentMapId != plan.MapId ||
            Composite.Manifest.MapId != plan.MapId ||
            MenuSurfaces.Any(value => value.ParentMapId != plan.MapId) ||
            InteriorInstances.Any(value => value.ParentMapId != plan.MapId) ||
            MenuSurfaces.Select(value => value.SurfaceBindingId).Distinct(StringComparer.Ordinal).Count() != MenuSurfaces.Count ||
            InteriorInstances.Select(value => value.InteriorMapId).Distinct(StringComparer.Ordinal).Count() != InteriorInstances.Count ||
            SourceRecords.Select(value => value.SourceRecordId).Distinct(StringComparer.Ordinal).Count() != SourceRecords.Count)
            throw new InvalidDataException("SETTLEMENT_LOCATION_INTERIOR_SLICE_INVALID:" + plan.MapId);
        // The earlier distinct check has already rejected duplicate record ids, so ToDictionary
        // cannot throw on them here.
        var records = SourceRecords.ToDictionary(value => value.SourceRecordId, StringComparer.Ordinal);
        // Each interior needs an existing source record whose MIF name matches ignoring case and
        // whose SHA-256 matches exactly.
        if (InteriorInstances.Any(value => !records.TryGetValue(value.SourceRecordId, out var record) ||
                                           !string.Equals(record.MifName, value.SourceMifName, StringComparison.OrdinalIgnoreCase) ||
                                           record.MifSha256 != value.SourceMifSha256))
            throw new InvalidDataException("SETTLEMENT_LOCATION_INTERIOR_SOURCE_IDENTITY_INVALID:" + plan.MapId);
    }
}
