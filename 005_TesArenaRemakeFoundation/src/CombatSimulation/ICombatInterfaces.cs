/*
 * Declares the RNG contract for the combat code: a 32-bit state, a consumption counter and a
 * 16-bit draw. Also names each event type the scenario trace can hold.
 */
namespace TesArenaRemake.Foundation.CombatSimulation
{
    public interface IDeterministicCombatRng
    {
        uint State { get; }
        ulong ConsumptionCount { get; }
        ushort NextUInt16();
    }

    public static class CombatEventTypes
    {
        /// <summary>
        /// Logged at construction and again after each reset, as sequence 1 of the new trace.
        /// </summary>
        public const string ScenarioInitialized = "SCENARIO_INITIALIZED";
        public const string AttackRequested = "ATTACK_REQUESTED";
        public const string AttackEligibilityChecked = "ATTACK_ELIGIBILITY_CHECKED";
        public const string HitRollConsumed = "HIT_ROLL_CONSUMED";
        public const string HitResolved = "HIT_RESOLVED";
        /// <summary>
        /// Logged for every eligible attack, including a miss, where it carries null RNG fields and
        /// the output SKIPPED_MISS.
        /// </summary>
        public const string DamageRollConsumed = "DAMAGE_ROLL_CONSUMED";
        public const string ArmorApplied = "ARMOR_APPLIED";
        public const string DamageApplied = "DAMAGE_APPLIED";
        public const string DeathResolved = "DEATH_RESOLVED";
        public const string ActorRemoved = "ACTOR_REMOVED";
        public const string ScenarioReset = "SCENARIO_RESET";
    }
}
