/*
 * Groups a formula id with its parameter rules, two byte masks and two boolean switches in one
 * record.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// Omitted masks default to zero and omitted switches to false.
    /// </summary>
    public sealed record ArenaSpellmakerFormulaProfileV01(
        byte FormulaId,
        IReadOnlyList<ArenaSpellmakerParameterRuleV01> Parameters,
        byte BehaviorFlagsLowMask = 0,
        byte BehaviorFlagsHighMask = 0,
        bool EnforceP0AtMostP1 = false,
        bool EnforceP2AtMostP3 = false);
}
