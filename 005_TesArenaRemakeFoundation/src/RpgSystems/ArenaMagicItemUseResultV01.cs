namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Result of using a magic item: whether it was used, whether it left the inventory, the
/// condition and charges it has left, the spell cast it triggered (null when none) and a telemetry
/// code saying what happened.
/// </summary>
public sealed record ArenaMagicItemUseResultV01(
    bool Used,
    bool ItemRemoved,
    int RemainingCondition,
    int RemainingCharges,
    ArenaCastResultV01 CastResult,
    string Telemetry);
