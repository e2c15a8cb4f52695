using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Turns the settlement source records of the exact source index into what the V02 importer
/// takes: one-record catalogs, the descriptor of one interior instance and the import request of
/// an exterior or interior.
/// </summary>
public static class ArenaSettlementSourceIndexV01
{
    public const string PalaceInteriorFamily = "LOCATION_OWNED_PALACE_INTERIOR";
    public const string ServiceInteriorFamily = "LOCATION_OWNED_SERVICE_INTERIOR";

    /// <summary>A catalog holding only the descriptor, pinned to the session's GLOBAL.BSA hash.</summary>
    public static ArenaWorldMapSourceCatalogV01 BuildSingleRecordCatalog(
        string globalBsaSha256,
        ArenaWorldMapSourceRecordV01 descriptor)
    {
        if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
        return new ArenaWorldMapSourceCatalogV01
        {
            GlobalBsaSha256 = globalBsaSha256 ?? "",
            Records = new List<ArenaWorldMapSourceRecordV01> { descriptor }
        };
    }

    /// <summary>
    /// The importer request of a settlement map. With a plan (an exterior) the map family follows
    /// the settlement's class when the descriptor names none.
    /// </summary>
    public static ArenaNormalizedMapImportRequestV02 BuildImportRequest(
        ArenaWorldMapSourceCatalogV01 catalog,
        ArenaWorldMapSourceRecordV01 descriptor,
        string arenaDirectory,
        ArenaSettlementLocationPlanV01 plan = null)
    {
        if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
        if (plan != null && !string.Equals(plan.MapId, descriptor.MapId, StringComparison.Ordinal))
            throw new InvalidDataException("SETTLEMENT_IMPORT_PLAN_MAP_ID_MISMATCH:" + descriptor.MapId);
        var request = ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, descriptor, arenaDirectory);
        if (plan == null || !string.IsNullOrEmpty(request.MapFamily)) return request;
        return new ArenaNormalizedMapImportRequestV02(
            request.ArenaDirectory,
            request.MapId,
            request.DisplayName,
            request.PresentationStateStatus,
            request.MifName,
            request.ExpectedMifSha256,
            request.ExpectedGlobalBsaSha256,
            request.SupportingTableExpectations,
            request.ClassificationProfile,
            request.TransitionRules)
        {
            SourceKind = string.IsNullOrEmpty(request.SourceKind) ? "SETTLEMENT_EXTERIOR" : request.SourceKind,
            MapFamily = SettlementFamily(plan.LocationClass)
        };
    }

    /// <summary>
    /// The source record of one interior instance, bound to the instance's map and location: a
    /// palace MIF gives a palace interior, any other MIF a service interior. The level-transition
    /// markers must belong to the instance's map; the importer reads the same stair walls itself.
    /// </summary>
    public static ArenaWorldMapSourceRecordV01 BuildInteriorDescriptor(
        ArenaWorldMapSourceRecordV01 record,
        ArenaSettlementInteriorInstanceV01 target,
        IReadOnlyList<ArenaFixedMapLevelTransitionSourceMarkerV01> markers)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        if (target == null) throw new ArgumentNullException(nameof(target));
        if (!string.Equals(record.SourceRecordId, target.SourceRecordId, StringComparison.Ordinal)
            || !string.Equals(record.MifName, target.SourceMifName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_SOURCE_RECORD_MISMATCH:" + target.InteriorMapId);
        if (markers != null && markers.Any(value => !string.Equals(value.MapId, target.InteriorMapId, StringComparison.Ordinal)))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_MARKER_MAP_MISMATCH:" + target.InteriorMapId);
        var descriptor = ArenaWorldMapSourceCatalogBuilderV01.BindRecord(
            record,
            target.InteriorMapId,
            target.InteriorLocationId,
            IsPalaceMif(target.SourceMifName) ? PalaceInteriorFamily : ServiceInteriorFamily,
            "FIXED_MAP",
            target.InteriorMapId);
        foreach (var level in descriptor.Levels)
            level.IsStartingLevel = level.LevelIndex == target.StartingLevelIndex;
        return descriptor;
    }

    /// <summary>Palace MIFs are PALACEn, TOWNPALn and VILPALn (and IMPPAL).</summary>
    internal static bool IsPalaceMif(string mifName) =>
        mifName != null && mifName.Contains("PAL", StringComparison.OrdinalIgnoreCase);

    // The plan's class names are those ArenaSettlementBuildingNameAuthorityV01.FormatTemplate reads
    // (CITYSTATE a city, TOWN a town, VILLAGE a village); plain choice: any other class is a village.
    private static string SettlementFamily(string locationClass) => locationClass switch
    {
        "CITYSTATE" => "SETTLEMENT_CITY",
        "TOWN" => "SETTLEMENT_TOWN",
        _ => "SETTLEMENT_VILLAGE",
    };
}
