/*
 * Event type names for a combat log, and the random source contract that combat draws from. The
 * event constants are declared in attack order, from request through rolls, armor, damage and
 * death to removal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.CombatSimulation
{
    public static class CombatEventTypes
    {
        public const string ScenarioInitialized = "SCENARIO_INITIALIZED";
        public const string AttackRequested = "ATTACK_REQUESTED";
        public const string AttackEligibilityChecked = "ATTACK_ELIGIBILITY_CHECKED";
        public const string HitRollConsumed = "HIT_ROLL_CONSUMED";
        public const string HitResolved = "HIT_RESOLVED";
        public const string DamageRollConsumed = "DAMAGE_ROLL_CONSUMED";
        public const string ArmorApplied = "ARMOR_APPLIED";
        public const string DamageApplied = "DAMAGE_APPLIED";
        public const string DeathResolved = "DEATH_RESOLVED";
        public const string ActorRemoved = "ACTOR_REMOVED";
        public const string ScenarioReset = "SCENARIO_RESET";
    }

    /// <summary>
    /// Next to NextUInt16, the contract exposes State and ConsumptionCount. A caller can read both
    /// the generator's state and how many values it has handed out.
    /// </summary>
    public interface IDeterministicCombatRng
    {
        uint State { get; }
        ulong ConsumptionCount { get; }
        ushort NextUInt16();

    }
}
