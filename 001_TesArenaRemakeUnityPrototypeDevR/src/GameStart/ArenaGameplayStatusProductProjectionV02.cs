using System;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Projects the conditions the status display shows from the product RPG state: each active
    /// condition subtype (0 disease, 1 poison, 2 paralysis, 3 curse), in subtype order, and
    /// whether any intoxication effect is active.
    /// </summary>
    public static class ArenaGameplayStatusProductProjectionV02
    {
        public static ArenaGameplayStatusProjectionV02 Project(ArenaGlobalRpgStateV01 state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            return new ArenaGameplayStatusProjectionV02
            {
                CauseSubtypes = Enumerable.Range(0, 4)
                    .Select(value => (byte)value)
                    .Where(subtype => ArenaConditionIdentityV01.HasActive(state, subtype))
                    .ToArray(),
                Intoxicated = state.Intoxication?.Active == true,
            };
        }
    }
}
