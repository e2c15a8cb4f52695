namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// How one settlement interior package is materialized from a template interior: the template's
/// four identities, the target's identities and source MIF, the source record, the starting level,
/// the entry anchor and the return transition.
/// </summary>
public sealed record ArenaSettlementInteriorPackageMaterializationDescriptorV01(
    string Schema,
    string TemplateMapId,
    string TemplateLocationId,
    string TemplateParentMapId,
    string TemplateParentLocationId,
    string TargetMapId,
    string TargetLocationId,
    string TargetParentMapId,
    string TargetParentLocationId,
    string SourceMifName,
    string SourceMifSha256,
    string SourcePrimaryRecordId,
    int StartingLevelIndex,
    string TargetEntryArrivalAnchorId,
    string TargetReturnTransitionId,
    string TargetReturnDestinationId);
