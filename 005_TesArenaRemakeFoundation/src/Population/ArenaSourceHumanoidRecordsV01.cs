/*
 * Declares two immutable data-only records for humanoid classes and components, with value-based
 * equality and no validation of any field.
 */
namespace TesArenaRemake.Foundation.Population;

public sealed record ArenaSourceHumanoidClassRecordV01(
    string StableId,
    int OriginalClassId,
    int FullClassCode,
    int HitDieTableByte,
    string CombatGenerationProfileId,
    string AuthorityStatus);

/// <summary>
/// Offsets are plain integers, so negative values are accepted.
/// </summary>
public sealed record ArenaSourceHumanoidComponentRecordV01(
    string StableId,
    string SourceAssetId,
    string ComponentGroup,
    int SourceXOffset,
    int SourceYOffset);
