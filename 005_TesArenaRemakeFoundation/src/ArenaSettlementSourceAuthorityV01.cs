namespace TesArenaRemake.Foundation;

/// <summary>
/// Stable semantic identities only; physical paths remain fixture/local and are never authority.
/// </summary>
public sealed record ArenaSettlementSourceAuthorityV01(string SourceIdentity,
    string Sha256,
    string ConsumerDisposition);

/// <summary>Macro-cell binding of a settlement to its source template.</summary>
public sealed record ArenaSettlementMacroCellBindingV01(string StableInstanceId,
    int CellIndex,
    int MacroX,
    int MacroY,
    int CategoryId,
    string CategorySourceDisposition,
    string SourceTemplateMifName,
    string SourceTemplateMapId,
    string SourceTemplateRecordId,
    string SourceTemplateSha256,
    string SourceTemplateFamily,
    int? SourceTemplateOrdinal,
    string SourceOrientation,
    string BindingDisposition,
    string ExteriorGeometryDisposition);
