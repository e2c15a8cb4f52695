namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Target health around the damage step; MutationCount is 1 on a hit and 0 on a miss.
    /// </summary>
    public sealed class CombatHealthMutation
    {
        public int HealthBefore { get; set; }
        public int HealthAfter { get; set; }
        public int DamageApplied { get; set; }
        public int MutationCount { get; set; }
    }
}
