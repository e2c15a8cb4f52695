using System;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The encounter code's view of the map RNG: the original generator (state times 7143469 with
    /// wrap-around, each draw the high 16 bits of the new state) with a draw counter. The caller
    /// copies State and ConsumptionCount back into the map state when it commits.
    /// </summary>
    public sealed class ArenaRandEncounterRngV01
    {
        public ArenaRandEncounterRngV01(ulong state, ulong consumptionCount)
        {
            State = unchecked((uint)state);
            ConsumptionCount = consumptionCount;
        }

        public uint State { get; set; }
        public ulong ConsumptionCount { get; set; }

        public ushort NextUInt16()
        {
            State = unchecked(State * 7143469u);
            ConsumptionCount++;
            return (ushort)(State >> 16);
        }
    }
}
