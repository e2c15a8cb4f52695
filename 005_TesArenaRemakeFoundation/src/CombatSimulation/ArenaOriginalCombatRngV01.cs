namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// ARENA_107_MULTIPLICATIVE_LCG_HIGH16: the state is multiplied by 7143469 with 32-bit
    /// wrap-around and each roll is the high 16 bits of the new state. The state starts at the
    /// seed, so a scenario reset to the same seed repeats every roll.
    /// </summary>
    public sealed class ArenaOriginalCombatRngV01 : IDeterministicCombatRng
    {
        private const uint Multiplier = 7143469u;

        public ArenaOriginalCombatRngV01(uint seed)
        {
            State = seed;
        }

        public uint State { get; private set; }
        public ulong ConsumptionCount { get; private set; }

        public ushort NextUInt16()
        {
            State = unchecked(State * Multiplier);
            ConsumptionCount++;
            return (ushort)(State >> 16);
        }
    }
}
