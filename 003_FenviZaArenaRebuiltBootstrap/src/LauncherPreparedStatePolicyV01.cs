namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// Classifies what a package already holds before Prepare runs. Only a pointer that validates and
/// belongs to the receipt just issued is reused; nothing on disk at all is a first preparation;
/// anything else (a pointer that fails, a pointer of another source, a cache or staging left
/// without a pointer) is rebuilt.
/// </summary>
internal static class LauncherPreparedStatePolicyV01
{
    public static LauncherPreparedStateDecisionV01 Assess(
        bool referenceValid,
        bool cacheEvidencePresent,
        bool preparedStateValid,
        bool preparedComplete)
    {
        if (referenceValid && preparedStateValid && preparedComplete)
        {
            return new LauncherPreparedStateDecisionV01(
                LauncherPreparedStatePhaseV01.Ready,
                "EXISTING_ON_DEMAND_SOURCE_SESSION_READY",
                false);
        }

        if (!referenceValid && !cacheEvidencePresent)
        {
            return new LauncherPreparedStateDecisionV01(
                LauncherPreparedStatePhaseV01.Unprepared,
                "ON_DEMAND_SOURCE_SESSION_PREPARATION_REQUIRED",
                true);
        }

        return new LauncherPreparedStateDecisionV01(
            LauncherPreparedStatePhaseV01.RepairRequired,
            "STALE_ON_DEMAND_SOURCE_SESSION_REPAIR_REQUIRED",
            true);
    }
}
