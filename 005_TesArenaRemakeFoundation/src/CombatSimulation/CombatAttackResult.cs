namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Outcome of one submitted attack. A rejected attack carries only Eligibility; the other
    /// parts stay null.
    /// </summary>
    public sealed class CombatAttackResult
    {
        public CombatEligibilityResult Eligibility { get; set; }
        public CombatHitResolution Hit { get; set; }
        public CombatDamageResolution Damage { get; set; }
        public CombatHealthMutation Health { get; set; }
        public CombatDeathEvent Death { get; set; }
        public CombatActorRemovalEvent Removal { get; set; }
    }
}
