/*
 * Two positional records describe an actor template: string identifiers, a world scale, optional
 * numeric class and encounter codes, and hit point and damage ranges.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Stores both bounds exactly as given, with no check between them.
/// </summary>
public sealed record ArenaSourceIntegerRangeV01(
    int Minimum,
    int Maximum);

public sealed record ArenaSourceActorTemplateRecordV01(
    string StableId,
    string ActorKind,
    string DisplayName,
    string AnimationFamilyId,
    string OriginalAnimationResourceIdentity,
    string SourceFlatAssetId,
    float WorldScale,
    int? OriginalClassTypeId,
    int? OriginalClassId,
    int? OriginalClassCode,
    int? OriginalEncounterEntityId,
    string PresentationResolverId,
    string PresentationComponentRegistryId,
    string CombatGenerationProfileId,
    ArenaSourceIntegerRangeV01 HitPoints,
    ArenaSourceIntegerRangeV01 Damage);
