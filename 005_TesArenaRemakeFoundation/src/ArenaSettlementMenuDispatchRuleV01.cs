namespace TesArenaRemake.Foundation;

/// <summary>
/// Maps one settlement menu slot to its dispatch routine, disposition, interior family and variant
/// authority.
/// </summary>
public sealed record ArenaSettlementMenuDispatchRuleV01(
    int MenuSlot,
    string DispatchRoutine,
    /// <summary>SHOP, TAVERN, TEMPLE, PALACE, or GRAVEYARD.</summary>
    string DispatchDisposition,
    /// <summary>Non-canal interior MIF family such as SHOP, TAVERN, TEMPLE, ARENA, PALACE, GENERAL, or GRA.</summary>
    string InteriorFamily,
    /// <summary>Durable authority for fixed, random/session, or faction-derived selection.</summary>
    string VariantAuthority,
    string SourceAuthority);
