/*
 * Immutable record of one critical strike check: eligibility, threshold, roll and multiplier.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime
{
    public sealed record ArenaOriginalCriticalStrikeResultV01(
        bool Eligible,
        int Threshold,
        int PercentRoll,
        int DamageMultiplier,
        bool CriticalStrike);
}
