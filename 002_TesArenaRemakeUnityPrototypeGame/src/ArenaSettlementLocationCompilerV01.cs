using System;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Reads a settlement's compiled location plan from the validated original source. The plan is
/// the settlement source index's exterior plan for the location's map.
/// </summary>
public static class ArenaSettlementLocationCompilerV01
{
    /// <summary>The settlement generator's random state after the settlement was laid out.</summary>
    public static uint ResolveGeneratorPostState(ArenaWorldLocationDefinitionV02 location)
    {
        if (location == null) throw new ArgumentNullException(nameof(location));
        if (!ArenaDirectSourceRuntimeV01.Active)
            throw new InvalidOperationException("SETTLEMENT_PLAN_REQUIRES_DIRECT_SOURCE:" + location.LocationId);
        ArenaSettlementLocationPlanV01 plan = ArenaDirectSourceRuntimeV01.SettlementSourceIndex
            .RequireExterior(location.DestinationMapId);
        if (!string.Equals(plan.LocationId, location.LocationId, StringComparison.Ordinal))
            throw new InvalidOperationException("SETTLEMENT_PLAN_LOCATION_MISMATCH:" + location.LocationId);
        return plan.GeneratorPostState;
    }
}
