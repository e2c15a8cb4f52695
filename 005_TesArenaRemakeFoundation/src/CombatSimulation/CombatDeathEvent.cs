namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Died is true only on the attack that brought the target to 0; AlreadyDead marks later
    /// attacks on a dead target.
    /// </summary>
    public sealed class CombatDeathEvent
    {
        public bool Died { get; set; }
        public bool AlreadyDead { get; set; }
    }
}
