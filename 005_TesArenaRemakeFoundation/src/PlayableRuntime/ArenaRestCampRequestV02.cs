using System;

namespace TesArenaRemake.Foundation.PlayableRuntime
{
    // Transition requests are Campaign source records, but the shared Rest issuer
    // is a PlayableRuntime external command. Keep the request here, above
    // Campaign, so the session receives its authority shape rather than altering
    // the Campaign package's dependency contract.
    public sealed record ArenaRestCampRequestV02(
        ArenaRestModeV02 Mode,
        int RequestedHours,
        bool InCityWithoutRoom,
        bool HostileNearby,
        int? AuthorityInterruptionHour = null,
        Func<long, long, bool> SourceEncounterInterruption = null
    );
}
