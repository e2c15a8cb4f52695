namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// One combatant of the scenario: level, health, the bonuses of the hit roll, placement and
    /// the death/removal flags.
    /// </summary>
    public sealed class CombatActorState
    {
        public string ActorId { get; set; }
        public int Level { get; set; }
        public int MaximumHealth { get; set; }
        public int Health { get; set; }
        public int HitBonus { get; set; }
        public int DefenceBonus { get; set; }
        public int LuckBonus { get; set; }
        public int RacialHitBonus { get; set; }
        public bool UsesMonkOrAcrobatHitAdjustment { get; set; }
        public CombatVector3 Position { get; set; }
        public CombatVector3 Forward { get; set; }
        public bool IsDead { get; set; }
        public bool IsRemoved { get; set; }

        /// <summary>
        /// Copies the actor so a run can never change the definition it started from.
        /// </summary>
        public CombatActorState Clone()
        {
            return (CombatActorState)MemberwiseClone();
        }
    }
}
