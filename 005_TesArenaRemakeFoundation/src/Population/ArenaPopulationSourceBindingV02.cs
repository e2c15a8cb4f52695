namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// How one source asset (with its optional INF entity index) is populated: the anchor kind, its
/// semantic role, the actor and entity templates, the authority status and the authority the rule
/// rests on. Unresolved assets come back with kind UnresolvedBlocking.
/// </summary>
public sealed record ArenaPopulationSourceBindingV02(
    string SourceAssetId,
    int? OriginalEntityIndex,
    ArenaPopulationAnchorKindV02 Kind,
    string SemanticRole,
    string ActorTemplateId,
    string EntityTemplateId,
    string AuthorityStatus,
    string Authority);
