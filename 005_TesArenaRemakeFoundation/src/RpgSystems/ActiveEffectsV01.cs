/*
 * Names the eight attributes, creature condition exposures and the resolutions an effect can
 * reach.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public enum ArenaAttributeIdV01
{
    Strength,
    Intelligence,
    Willpower,
    Agility,
    Speed,
    Endurance,
    Personality,
    Luck
}

public enum ArenaCreatureConditionExposureKindV01
{
    None,
    Disease,
    Paralysis
}

/// <summary>
/// Applied is zero, so an unset resolution reads as Applied; Failed (9), Rejected (13) and
/// Suppressed (15) are separate from the specific rejections.
/// </summary>
public enum ArenaEffectResolutionV01
{
    Applied,
    RejectedSilenced,
    RejectedNoMagicka,
    RejectedInvalidTarget,
    RejectedImmune,
    Resisted,
    Reflected,
    Absorbed,
    FailClosedPendingAuthority,
    Failed,
    InsufficientEnergy,
    Accepted,
    CannotCast,
    Rejected,
    Resolved,
    Suppressed,
}
