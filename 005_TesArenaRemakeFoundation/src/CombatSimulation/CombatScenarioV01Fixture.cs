/*
 * Builds the frozen definition that CombatScenarioState clones at construction and on reset. It
 * has a level-1 player at the origin facing +z, a level-1 enemy 1.5 units ahead on z facing back,
 * a weapon dealing 1..8 damage, and armor with effective AC 15. Create allocates new objects on
 * each call, so one caller's changes do not reach another's definition.
 */
namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Frozen COMBAT-SCENARIO-V01 fixture. Unknown original game values are
    /// deliberately replaced by named research-derived fixture constants.
    /// </summary>
    public static class CombatScenarioV01Fixture
    {
        /// <summary>
        /// Also the prefix of every RunId, which CombatScenarioState forms as this id plus "-SEED-"
        /// and the seed in hex.
        /// </summary>
        public const string ScenarioId = "COMBAT-SCENARIO-V01";
        /// <summary>
        /// Seeds the RNG at construction and again on reset. Changing it changes the hit and damage
        /// rolls and the RunId suffix.
        /// </summary>
        public const uint Seed = 0x13579BDFu;

        public static CombatScenarioDefinition Create()
        {
            // With these values the enemy's 12 health takes at least two hits, since one staff hit
            // deals at most 8, and at most twelve, since each hit deals at least 1. For two
            // level-1 actors, chanceTwo in HitChances is 53.
            return new CombatScenarioDefinition
            {
                ScenarioId = ScenarioId,
                ScenarioVersion = "1.0.0",
                AuthorityReferences = new[]
                {
                    "arena-data-research/rpg-data/weapons.json#weapon_00_staff",
                    "arena-data-research/rpg-data/enemies.json#enemy_slot_00_rat",
                    "arena-data-research/rpg-data/armor.json#armor_family_leather",
                    "arena-data-research/rpg-data/balance_formulas.json#combat_hit_chance",
                    "arena-1-to-1-authority/differential/scenarios/p2_7_goblin_hp_rng_state_transition.json"
                },
                Player = new CombatActorState
                {
                    ActorId = "ArenaGrayboxPlayerController",
                    Level = 1,
                    MaximumHealth = 100,
                    Health = 100,
                    Position = new CombatVector3(0, 0, 0),
                    Forward = new CombatVector3(0, 0, 1)
                },
                Enemy = new CombatActorState
                {
                    ActorId = "enemy_slot_00_rat",
                    Level = 1,
                    MaximumHealth = 12,
                    Health = 12,
                    Position = new CombatVector3(0, 0, 1.5),
                    Forward = new CombatVector3(0, 0, -1)
                },
                Weapon = new CombatWeaponFixture
                {
                    FixtureId = "weapon_00_staff",
                    DisplayName = "Staff",
                    DamageMinimum = 1,
                    DamageMaximum = 8,
                    AuthorityReference = "arena-data-research/rpg-data/weapons.json#weapon_00_staff"
                },
                Armor = new CombatArmorFixture
                {
                    FixtureId = "armor_family_leather_effective_ac_15",
                    DisplayName = "Bounded effective leather AC 15",
                    EffectiveArmorClass = 15,
                    IsBoundedEffectiveFixture = true,
                    AuthorityReference = "arena-data-research/rpg-data/armor.json#armor_family_leather"
                },
                AttackRange = 2.0,
                MinimumFacingDot = 0.95,
                RngAlgorithm = "ARENA_107_MULTIPLICATIVE_LCG_HIGH16",
                RngVersion = "ARENA_ORIGINAL_RNG_V01",
                RngSeed = Seed,
                ExpectedRngConsumptionOrder = new[] { "HIT_ROLL_PER_ELIGIBLE_ATTACK", "DAMAGE_ROLL_ONLY_ON_HIT" },
                ResetState = "Exact frozen actor/health/position/facing/weapon/armor/RNG/sequence/trace/death/removal state",
                KnownLimitations = new[]
                {
                    "Fixed effective AC 15 replaces unresolved attack-location and equipment-slot selection.",
                    "Rat health 12 is the accepted bounded Unity chamber fixture, not a promoted canonical original HP claim.",
                    "No shield, equipment aggregation, artifact, race, critical, or class modifier behavior is claimed.",
                    "Full P2.8 armor parity remains open."
                }
            };
        }
    }
}
