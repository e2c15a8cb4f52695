using System;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Whether the world map may open. Travel starts only from a settlement exterior or the
    /// wilderness, never with hostiles near, in water or on a boat; the first rule that refuses
    /// gives the message shown.
    /// </summary>
    public static class ArenaWorldMapAccessRuntimeV02
    {
        public sealed class Decision
        {
            public Decision(bool allowed, string code, string sourceMessage)
            {
                Allowed = allowed; Code = code; SourceMessage = sourceMessage;
            }

            public bool Allowed { get; }
            public string Code { get; }
            public string SourceMessage { get; }
        }

        public static bool SourceMapFamilyPermitsTravel(string mapFamily) =>
            !string.IsNullOrEmpty(mapFamily)
            && (mapFamily.StartsWith("SETTLEMENT_", StringComparison.Ordinal)
                || string.Equals(mapFamily, "WILDERNESS_COMPOSITION_BASE", StringComparison.Ordinal));

        public static Decision Evaluate(ArenaWorldMapAccessContextV02 context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (!context.SourceLocationPermitsTravel)
                return new Decision(false, "LOCATION", "You cannot travel from here.");
            if (context.HostileNearby)
                return new Decision(false, "HOSTILE", "You cannot travel with enemies nearby.");
            if (context.PlayerInWater)
                return new Decision(false, "WATER", "You cannot travel while in the water.");
            if (context.OnBoat)
                return new Decision(false, "BOAT", "You cannot travel while on a boat.");
            return new Decision(true, "ALLOWED", "");
        }
    }
}
