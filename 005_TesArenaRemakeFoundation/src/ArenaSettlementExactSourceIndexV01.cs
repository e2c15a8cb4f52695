using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The exact settlement sources of one source session: every settlement's location plan (by its
/// exterior map id), the source record and composite of each exterior, and per exterior the
/// interior slice (menu surfaces, interior instances and their source records), built on first
/// use. Interior map ids carry their settlement as "-Ppp-Sss-" (province, source slot).
/// Lookups match ids ordinally and throw for an unknown id.
/// </summary>
public sealed class ArenaSettlementExactSourceIndexV01
{
    private static readonly ConcurrentDictionary<string, ArenaSettlementExactSourceIndexV01> BySession = new(StringComparer.Ordinal);
    private static readonly Regex SettlementKey = new(@"-P(\d{2})-S(\d{2})-", RegexOptions.CultureInvariant);

    private readonly Dictionary<string, ArenaSettlementLocationPlanV01> plansByMapId;
    private readonly IReadOnlyDictionary<string, ArenaWorldMapSourceRecordV01> exteriorDescriptors;
    private readonly IReadOnlyDictionary<string, ArenaSettlementCompositeResultV01> composites;
    private readonly Func<ArenaSettlementLocationPlanV01, ArenaSettlementLocationInteriorSliceV01> buildSlice;
    private readonly ConcurrentDictionary<string, ArenaSettlementLocationInteriorSliceV01> slices = new(StringComparer.Ordinal);

    public ArenaSettlementExactSourceIndexV01(
        string sourceSessionIdentity,
        string globalBsaSha256,
        IEnumerable<ArenaSettlementLocationPlanV01> plans,
        IReadOnlyDictionary<string, ArenaWorldMapSourceRecordV01> exteriorDescriptors,
        IReadOnlyDictionary<string, ArenaSettlementCompositeResultV01> composites,
        Func<ArenaSettlementLocationPlanV01, ArenaSettlementLocationInteriorSliceV01> buildSlice)
    {
        SourceSessionIdentity = sourceSessionIdentity ?? throw new ArgumentNullException(nameof(sourceSessionIdentity));
        GlobalBsaSha256 = globalBsaSha256 ?? throw new ArgumentNullException(nameof(globalBsaSha256));
        plansByMapId = (plans ?? throw new ArgumentNullException(nameof(plans))).ToDictionary(value => value.MapId, StringComparer.Ordinal);
        this.exteriorDescriptors = exteriorDescriptors ?? throw new ArgumentNullException(nameof(exteriorDescriptors));
        this.composites = composites ?? throw new ArgumentNullException(nameof(composites));
        this.buildSlice = buildSlice ?? throw new ArgumentNullException(nameof(buildSlice));
    }

    public string SourceSessionIdentity { get; }
    public string GlobalBsaSha256 { get; }

    /// <summary>
    /// The index built for this session. The first commit holds only the records an index is made
    /// of (location plan, the catalog's checks, composite manifest, interior slice), none of the
    /// compilers that make them from the original files (settlement list, category grid, template
    /// binding, composite, environment, distant land, menu surfaces), so a session fails closed.
    /// </summary>
    public static ArenaSettlementExactSourceIndexV01 GetOrBuild(IArenaSourceSession session)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        return BySession.TryGetValue(session.Identity, out var index)
            ? index
            : throw new InvalidOperationException("SETTLEMENT_EXACT_SOURCE_INDEX_UNAVAILABLE");
    }

    public static string ComputeCanonicalSha256(ArenaNormalizedMapPackage package) => ArenaCanonicalJsonHashV01.ComputeSha256(package);

    public bool CanProvideExterior(string mapId) => mapId != null && plansByMapId.ContainsKey(mapId);

    public ArenaSettlementLocationPlanV01 RequireExterior(string mapId) =>
        mapId != null && plansByMapId.TryGetValue(mapId, out var plan) ? plan : throw new InvalidOperationException("SETTLEMENT_EXTERIOR_NOT_FOUND:" + mapId);

    public ArenaWorldMapSourceRecordV01 RequireExteriorDescriptor(string mapId) =>
        mapId != null && exteriorDescriptors.TryGetValue(mapId, out var record) ? record : throw new InvalidOperationException("SETTLEMENT_EXTERIOR_DESCRIPTOR_NOT_FOUND:" + mapId);

    public ArenaSettlementCompositeResultV01 RequireComposite(string mapId) =>
        mapId != null && composites.TryGetValue(mapId, out var composite) ? composite : throw new InvalidOperationException("SETTLEMENT_COMPOSITE_NOT_FOUND:" + mapId);

    /// <summary>
    /// The interior slice of one settlement, built once per exterior map.
    /// </summary>
    public ArenaSettlementLocationInteriorSliceV01 RequireInteriorSlice(string parentMapId)
    {
        var plan = RequireExterior(parentMapId);
        return slices.GetOrAdd(plan.MapId, _ =>
        {
            var slice = buildSlice(plan) ?? throw new InvalidOperationException("SETTLEMENT_INTERIOR_SLICE_MISSING:" + plan.MapId);
            slice.Validate(plan);
            return slice;
        });
    }

    public bool TryGetInterior(string interiorMapId, out ArenaSettlementInteriorInstanceV01 interior)
    {
        interior = null;
        if (string.IsNullOrWhiteSpace(interiorMapId)) return false;
        var match = SettlementKey.Match(interiorMapId);
        if (!match.Success) return false;
        int province = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        int slot = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        var plan = plansByMapId.Values.FirstOrDefault(value => value.ProvinceIndex == province && value.SourceSlot == slot);
        if (plan == null) return false;
        interior = RequireInteriorSlice(plan.MapId).InteriorInstances
            .FirstOrDefault(value => string.Equals(value.InteriorMapId, interiorMapId, StringComparison.Ordinal));
        return interior != null;
    }

    public bool CanProvideInterior(string interiorMapId) => TryGetInterior(interiorMapId, out _);

    public ArenaSettlementInteriorInstanceV01 RequireInterior(string interiorMapId) =>
        TryGetInterior(interiorMapId, out var interior) ? interior : throw new InvalidOperationException("SETTLEMENT_INTERIOR_NOT_FOUND:" + interiorMapId);

    /// <summary>
    /// The source record an interior instance was compiled from.
    /// </summary>
    public ArenaWorldMapSourceRecordV01 RequireSourceRecord(ArenaSettlementInteriorInstanceV01 interior)
    {
        if (interior == null) throw new ArgumentNullException(nameof(interior));
        return RequireInteriorSlice(interior.ParentMapId).SourceRecords
            .SingleOrDefault(value => string.Equals(value.SourceRecordId, interior.SourceRecordId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("SETTLEMENT_INTERIOR_SOURCE_RECORD_NOT_FOUND:" + interior.SourceRecordId);
    }

    /// <summary>
    /// A catalog holding only this record.
    /// </summary>
    public ArenaWorldMapSourceCatalogV01 BuildSingleRecordCatalog(ArenaWorldMapSourceRecordV01 record)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        return new ArenaWorldMapSourceCatalogV01 { Records = new List<ArenaWorldMapSourceRecordV01> { record } };
    }
}
