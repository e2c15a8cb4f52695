using System;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Applies a building's access policy (ArenaBuildingAccessPolicyIdV01) at a world time. The two
/// daytime policies open from 06:00 (minute 360 of the day) until 18:00 (minute 1080); an unknown
/// policy fails closed.
/// </summary>
public static class ArenaBuildingAccessPolicyRuntimeV01
{
    private const long MinutesPerDay = 1440;
    private const long OpeningMinuteOfDay = 360;
    private const long ClosingMinuteOfDay = 1080;

    public static ArenaBuildingAccessDecisionV01 Evaluate(ArenaBuildingAccessBindingV01 binding, long worldMinutes)
    {
        if (binding == null) throw new ArgumentNullException(nameof(binding));
        if (worldMinutes < 0) throw new ArgumentOutOfRangeException(nameof(worldMinutes));
        return new ArenaBuildingAccessDecisionV01(binding.PolicyId, Outcome(binding.PolicyId, worldMinutes));
    }

    /// <summary>
    /// A lock can be picked on an ordinarily locked building, and on a daytime building while it is
    /// closed. Without a world time, only the ordinary static lock qualifies.
    /// </summary>
    public static bool CanAttemptLockpick(ArenaBuildingAccessBindingV01 binding, long? worldMinutes)
    {
        if (binding == null) return false;
        if (binding.PolicyId == ArenaBuildingAccessPolicyIdV01.SourceOrdinaryStaticLock) return true;
        if (worldMinutes is not long minutes || minutes < 0) return false;
        return Outcome(binding.PolicyId, minutes) == ArenaBuildingAccessOutcomeV01.ClosedByTimePolicy;
    }

    private static string Outcome(string policyId, long worldMinutes)
    {
        switch (policyId)
        {
            case ArenaBuildingAccessPolicyIdV01.SourceAlwaysOpen:
                return ArenaBuildingAccessOutcomeV01.OpenAndEnterable;
            case ArenaBuildingAccessPolicyIdV01.SourceDaytime0600To1800:
            case ArenaBuildingAccessPolicyIdV01.SourceDaytimeEquipmentCalendar:
                long minuteOfDay = worldMinutes % MinutesPerDay;
                return minuteOfDay >= OpeningMinuteOfDay && minuteOfDay < ClosingMinuteOfDay
                    ? ArenaBuildingAccessOutcomeV01.OpenAndEnterable
                    : ArenaBuildingAccessOutcomeV01.ClosedByTimePolicy;
            case ArenaBuildingAccessPolicyIdV01.SourceOrdinaryStaticLock:
                return ArenaBuildingAccessOutcomeV01.OrdinaryLocked;
            case ArenaBuildingAccessPolicyIdV01.SourceKeyRequired:
                return ArenaBuildingAccessOutcomeV01.KeyRequired;
            case ArenaBuildingAccessPolicyIdV01.SourceSpecialRestricted:
                return ArenaBuildingAccessOutcomeV01.SpecialAccessRestricted;
            case ArenaBuildingAccessPolicyIdV01.SourceNonenterable:
                return ArenaBuildingAccessOutcomeV01.NonenterableSourceStructure;
            default:
                return ArenaBuildingAccessOutcomeV01.UnresolvedFailClosed;
        }
    }
}
