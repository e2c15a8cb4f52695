/*
 * Runs a two-actor combat scenario from a frozen definition and records each step as a numbered
 * event in a trace. The constructor and Reset both build live state by calling Clone on the
 * definition's actors, weapon and armor and by seeding a new RNG from its seed. Within this class,
 * SubmitAttack is the only path that lowers health. It checks eligibility, rolls to hit, rolls
 * damage only on a hit, then resolves death and removal, logging each stage through AddEvent.
 * RunToDeath repeats player-on-enemy attacks, and Reset archives the current trace before
 * restoring the initial state.
 */
using System;
using System.Globalization;

namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Mutable V01 scenario state. It deliberately avoids scene objects, Unity
    /// visuals, and content-database mutation so strategy modules can observe it
    /// safely in a later source-owned integration.
    /// </summary>
    public sealed class CombatScenarioState
    {
        /// <summary>
        /// Held for the object's lifetime and never reassigned, so Reset rebuilds actors, weapon,
        /// armor and RNG from the same values the constructor used.
        /// </summary>
        private readonly CombatScenarioDefinition definition;
        /// <summary>
        /// The last sequence number handed out. AddEvent pre-increments it, so the first event of a
        /// run is numbered 1, and Reset sets it back to 0.
        /// </summary>
        private int nextSequence;
        /// <summary>
        /// Incremented once at the start of each SubmitAttack and each Reset, so every event logged
        /// by one command shares a tick. The initial event of a run sits at tick 0.
        /// </summary>
        private int simulationTick;

        public CombatScenarioState(CombatScenarioDefinition definition)
        {
            this.definition = definition ?? throw new ArgumentNullException(nameof(definition));
            Player = definition.Player.Clone();
            Enemy = definition.Enemy.Clone();
            Weapon = definition.Weapon.Clone();
            Armor = definition.Armor.Clone();
            // Seeded from the definition's RngSeed; Reset builds it the same way.
            Rng = new ArenaOriginalCombatRngV01(definition.RngSeed);
            // The seed is formatted as eight uppercase hex digits, so the fixture seed 0x13579BDF
            // gives "COMBAT-SCENARIO-V01-SEED-13579BDF".
            RunId = definition.ScenarioId + "-SEED-" + definition.RngSeed.ToString("X8", CultureInfo.InvariantCulture);
            // Trace, RunId and Enemy must all be assigned before the first AddEvent call, because
            // AddEvent reads each of them.
            Trace = new CombatEventTrace();
            // This initial event gets sequence 1 at tick 0 and carries no RNG or health values.
            AddEvent(
                CombatEventTypes.ScenarioInitialized, Player.ActorId, Enemy.ActorId, "INITIALIZE", null, null, null,
                "COMBAT_SCENARIO_V01_FIXTURE",
                "seed=0x" + definition.RngSeed.ToString("X8", CultureInfo.InvariantCulture),
                "INITIAL_STATE_RESTORED", null, null,
                "CombatScenarioV01.json");
        }

        public string ScenarioId => definition.ScenarioId;
        public string RunId { get; private set; }
        public CombatActorState Player { get; private set; }
        public CombatActorState Enemy { get; private set; }
        public CombatWeaponFixture Weapon { get; private set; }
        public CombatArmorFixture Armor { get; private set; }
        public ArenaOriginalCombatRngV01 Rng { get; private set; }
        public CombatEventTrace Trace { get; private set; }
        public CombatEventTrace LastCompletedTrace { get; private set; }
        public CombatEventRecord LastResetEvent { get; private set; }
        public int SimulationTick => simulationTick;

        /// <summary>
        /// The hit rule: the roll (0..255) hits below the larger of the two chances.
        /// </summary>
        public static (int ChanceOne, int ChanceTwo) HitChances(CombatActorState actor, CombatActorState target, int effectiveArmorClass)
        {
            // Integer arithmetic is evaluated left to right, so the level term truncates toward
            // zero. A one-level lead adds 5*256/100 = 12, and a one-level deficit subtracts 12.
            // With equal levels, zero bonuses and effective AC 15, chanceOne is 128 - 15 = 113.
            int chanceOne = 128
                + (actor.Level - target.Level) * 5 * 256 / 100
                + (actor.LuckBonus - target.LuckBonus)
                + actor.RacialHitBonus
                + (actor.HitBonus - target.DefenceBonus)
                - effectiveArmorClass;
            // Scales chanceOne by 8/256, truncating, before multiplying by the target's level plus
            // one. For example, 113 * 8 / 256 = 3, and a level-1 target doubles that to 6.
            if (target.UsesMonkOrAcrobatHitAdjustment)
                chanceOne = chanceOne * 8 / 256 * (target.Level + 1);
            // Depends only on the attacker's level: level 1 gives 256/100 = 2, plus 51, for 53.
            // Neither chance is clamped here.
            int chanceTwo = actor.Level * 256 / 100 + 51;
            return (chanceOne, chanceTwo);
        }

        /// <summary>
        /// Every call logs ATTACK_REQUESTED and ATTACK_ELIGIBILITY_CHECKED. A rejected call stops
        /// there. An eligible call logs seven more events in a fixed order, nine in all.
        /// </summary>
        public CombatAttackResult SubmitAttack(CombatAttackCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            // Ticked before any lookup, so even a rejected command advances the simulation tick.
            simulationTick++;
            // An unknown id resolves to null rather than throwing. Eligibility then rejects the
            // command, and the logged request health stays null.
            var actor = FindActor(command.ActorId);
            var target = FindActor(command.TargetId);
            int? healthBeforeRequest = target?.Health;
            AddEvent(
                CombatEventTypes.AttackRequested, command.ActorId, command.TargetId, command.ToString(),
                null, null, null, "COMBAT_ATTACK_COMMAND_V01", "weapon=" + command.WeaponFixtureId, "REQUESTED",
                healthBeforeRequest, healthBeforeRequest,
                "CombatScenarioV01.json");

            var eligibility = EvaluateEligibility(command, actor, target);
            AddEvent(
                CombatEventTypes.AttackEligibilityChecked, command.ActorId, command.TargetId, command.ToString(),
                null, null, null, "COMBAT_ELIGIBILITY_RANGE_FACING_V01",
                string.Format(CultureInfo.InvariantCulture, "distance={0:0.###};range={1:0.###};facing={2:0.######};required={3:0.######}", eligibility.Distance, definition.AttackRange, eligibility.FacingDot, definition.MinimumFacingDot),
                eligibility.Eligible ? "ELIGIBLE" : "REJECTED:" + eligibility.Reason,
                healthBeforeRequest, healthBeforeRequest,
                "CombatScenarioV01.json");

            var result = new CombatAttackResult { Eligibility = eligibility };
            // Returns before any RNG draw. Hit, Damage, Health, Death and Removal are not assigned
            // on this path.
            if (!eligibility.Eligible || actor == null || target == null) return result;

            // The RNG state is captured around the draw so the event records the state before and
            // after it.
            uint hitRngBefore = Rng.State;
            ushort rawRoll = Rng.NextUInt16();
            uint hitRngAfter = Rng.State;
            // Only the low byte of the 16-bit draw is used. For example, a raw value of 0x1234
            // becomes 0x34 = 52, so the roll is always within 0..255.
            int rangeRoll = rawRoll % 256;
            AddEvent(
                CombatEventTypes.HitRollConsumed, actor.ActorId, target.ActorId, command.ToString(),
                hitRngBefore, rawRoll, hitRngAfter, "ARENA_107_RNG_RANGE_V01",
                "range=[0,256)",
                rangeRoll.ToString(CultureInfo.InvariantCulture),
                target.Health, target.Health, "ARENA_107_RNG_01A3_6E10_AND_6EEE");

            var (chanceOne, chanceTwo) = HitChances(actor, target, Armor.EffectiveArmorClass);
            // The larger chance sets the bar, so a low chanceOne cannot push the hit rate below
            // chanceTwo. With chanceOne 113 and chanceTwo 53, the threshold is 113, and rolls
            // 0..112 hit: 113 of the 256 values.
            int threshold = Math.Max(chanceOne, chanceTwo);
            bool hit = rangeRoll < threshold;
            result.Hit = new CombatHitResolution
            {
                RandomRawValue = rawRoll,
                RandomRangeValue = rangeRoll,
                ChanceOne = chanceOne,
                ChanceTwo = chanceTwo,
                EffectiveThreshold = threshold,
                ArmorApplications = 1,
                Hit = hit
            };
            AddEvent(
                CombatEventTypes.HitResolved, actor.ActorId, target.ActorId, command.ToString(),
                null, null, null, "ARENA_COMBAT_HIT_CHANCE_BOUNDED_EFFECTIVE_AC_V01",
                "chance1=128+level+luck+racial+hit-defence-effectiveAC15;chance2=level*256/100+51;roll=" + rangeRoll,
                "chance1=" + chanceOne + ";chance2=" + chanceTwo + ";threshold=" + threshold + ";hit=" + hit.ToString().ToUpperInvariant(),
                target.Health, target.Health,
                "arena-data-research/rpg-data/balance_formulas.json#combat_hit_chance");

            int damage = 0;
            var damageResolution = new CombatDamageResolution();
            if (hit)
            {
                uint damageRngBefore = Rng.State;
                ushort damageRaw = Rng.NextUInt16();
                uint damageRngAfter = Rng.State;
                // Damage falls in the inclusive range Minimum..Maximum. With the fixture staff's 1
                // and 8, damage is 1 + raw % 8, so a raw draw of 13 gives 1 + 5 = 6.
                damage = Weapon.DamageMinimum + damageRaw % (Weapon.DamageMaximum - Weapon.DamageMinimum + 1);
                damageResolution.Occurred = true;
                damageResolution.RandomRawValue = damageRaw;
                damageResolution.Damage = damage;
                AddEvent(
                    CombatEventTypes.DamageRollConsumed, actor.ActorId, target.ActorId, command.ToString(),
                    damageRngBefore, damageRaw, damageRngAfter, "ARENA_107_RNG_INCLUSIVE_WEAPON_DAMAGE_V01",
                    "minimum=1;maximum=8",
                    damage.ToString(CultureInfo.InvariantCulture),
                    target.Health, target.Health,
                    "arena-data-research/rpg-data/weapons.json#weapon_00_staff");
            }
            else
            {
                // A miss still logs a DAMAGE_ROLL_CONSUMED event, with null RNG fields, so every
                // eligible attack yields the same event list. No draw happens, which keeps the
                // next attack's hit roll on the next RNG value.
                AddEvent(
                    CombatEventTypes.DamageRollConsumed, actor.ActorId, target.ActorId, command.ToString(),
                    null, null, null, "NO_DAMAGE_RNG_ON_MISS_V01", "hit=false", "SKIPPED_MISS",
                    target.Health, target.Health,
                    "COMBAT-SCENARIO-V01 RNG consumption contract");
            }
            result.Damage = damageResolution;
            // Logging only. Armor has already acted once, through the hit threshold, and damage is
            // not reduced.
            AddEvent(
                CombatEventTypes.ArmorApplied, actor.ActorId, target.ActorId, command.ToString(),
                null, null, null, "BOUNDED_EFFECTIVE_AC_APPLICATION_V01",
                "effective_ac=15;application=hit_threshold_only;damage_reduction=0;applications=1",
                "HIT_THRESHOLD_MODIFIER_APPLIED_ONCE;DAMAGE_UNCHANGED",
                target.Health, target.Health,
                "arena-data-research/rpg-data/armor.json#armor_family_leather");

            int healthBeforeDamage = target.Health;
            // Health is clamped at 0, so a target with 5 health taking 8 damage ends at 0, not -3.
            // A miss leaves health unchanged and records zero mutations.
            int healthAfterDamage = hit ? Math.Max(0, healthBeforeDamage - damage) : healthBeforeDamage;
            target.Health = healthAfterDamage;
            result.Health = new CombatHealthMutation
            {
                HealthBefore = healthBeforeDamage,
                HealthAfter = healthAfterDamage,
                DamageApplied = damage,
                MutationCount = hit ? 1 : 0
            };
            AddEvent(
                CombatEventTypes.DamageApplied, actor.ActorId, target.ActorId, command.ToString(),
                null, null, null, "ARENA_WEAPON_DAMAGE_APPLICATION_ORDER_BOUNDED_V01",
                "damage=" + damage + ";mutations=" + result.Health.MutationCount,
                healthAfterDamage.ToString(CultureInfo.InvariantCulture),
                healthBeforeDamage, healthAfterDamage,
                "arena-data-research/rpg-data/balance_formulas.json#weapon_damage_order");

            bool wasDead = target.IsDead;
            // Death is reported only on the transition. A target that was already dead gets Died
            // false and AlreadyDead true, so each death is reported once.
            bool diedNow = !wasDead && target.Health <= 0;
            if (diedNow) target.IsDead = true;
            result.Death = new CombatDeathEvent { Died = diedNow, AlreadyDead = wasDead };
            AddEvent(
                CombatEventTypes.DeathResolved, actor.ActorId, target.ActorId, command.ToString(),
                null, null, null, "COMBAT_DEATH_HEALTH_ZERO_BOUNDARY_V01",
                "health_after=" + target.Health,
                diedNow ? "DIED" : "ALIVE",
                healthBeforeDamage, target.Health,
                "COMBAT-SCENARIO-V01 death boundary");

            bool wasRemoved = target.IsRemoved;
            // Removal follows death and also fires at most once: the target is marked removed the
            // first time it is seen dead.
            bool removedNow = target.IsDead && !wasRemoved;
            if (removedNow) target.IsRemoved = true;
            result.Removal = new CombatActorRemovalEvent { Removed = removedNow, AlreadyRemoved = wasRemoved };
            AddEvent(
                CombatEventTypes.ActorRemoved, actor.ActorId, target.ActorId, command.ToString(),
                null, null, null, "COMBAT_ACTOR_REMOVAL_EXACTLY_ONCE_V01",
                "dead=" + target.IsDead.ToString() + ";already_removed=" + wasRemoved.ToString(),
                removedNow ? "REMOVED" : "NOT_REMOVED",
                healthBeforeDamage, target.Health,
                "COMBAT-SCENARIO-V01 actor lifecycle");
            return result;
        }

        /// <summary>
        /// The player attacks the enemy with the current weapon until the enemy is both dead and
        /// removed, or until maximumAttacks attempts. Misses and rejected attempts count toward
        /// both the cap and the returned total.
        /// </summary>
        public int RunToDeath(int maximumAttacks = 256)
        {
            int attacks = 0;
            var command = new CombatAttackCommand(Player.ActorId, Enemy.ActorId, Weapon.FixtureId);
            while (!Enemy.IsDead && !Enemy.IsRemoved && attacks < maximumAttacks)
            {
                SubmitAttack(command);
                attacks++;
            }
            // If the cap is reached first, for example when every attempt is rejected as out of
            // range, this throws instead of returning. A cap of 0 against a live enemy throws at
            // once, while an enemy already dead and removed returns 0.
            if (!Enemy.IsDead || !Enemy.IsRemoved)
                throw new InvalidOperationException("Run-to-death did not terminate within the bounded attack count.");
            return attacks;
        }

        /// <summary>
        /// Logs the reset into the trace being closed, then rebuilds state the way the constructor
        /// does. The returned record belongs to LastCompletedTrace, not to the new Trace.
        /// </summary>
        public CombatEventRecord Reset(CombatResetCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            // Ticked so the reset event gets its own tick in the old trace; the tick is zeroed
            // further down.
            simulationTick++;
            // The RNG state before is the live state, and the state after is the seed it is about
            // to return to. Health runs from the enemy's current value to its definition value.
            var resetEvent = AddEvent(
                CombatEventTypes.ScenarioReset, Player.ActorId, Enemy.ActorId, command.Command,
                Rng.State, null, definition.RngSeed,
                "COMBAT_SCENARIO_EXACT_RESET_V01",
                "restore=actors,health,positions,facing,weapon,armor,rng,sequence,trace,death,removal",
                "RESET_TO_FROZEN_FIXTURE", Enemy.Health, definition.Enemy.Health,
                "CombatScenarioV01.json");
            // AddEvent captured the enemy's pre-reset flags; these lines overwrite them with false
            // to show the state the reset produces.
            resetEvent.DeathState = false;
            resetEvent.RemovalState = false;
            LastResetEvent = resetEvent;
            // Must run before Trace is replaced, or the archived trace would be the new, empty
            // one.
            LastCompletedTrace = Trace;

            Player = definition.Player.Clone();
            Enemy = definition.Enemy.Clone();
            Weapon = definition.Weapon.Clone();
            Armor = definition.Armor.Clone();
            Rng = new ArenaOriginalCombatRngV01(definition.RngSeed);
            Trace = new CombatEventTrace();
            // Sequence and tick restart, so the new run's events carry the same numbers as those
            // of a freshly constructed state.
            nextSequence = 0;
            simulationTick = 0;
            AddEvent(
                CombatEventTypes.ScenarioInitialized, Player.ActorId, Enemy.ActorId, "INITIALIZE",
                null, null, null, "COMBAT_SCENARIO_V01_FIXTURE",
                "seed=0x" + definition.RngSeed.ToString("X8", CultureInfo.InvariantCulture),
                "INITIAL_STATE_RESTORED", null, null,
                "CombatScenarioV01.json");
            return resetEvent;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets the Reason: missing actor,
        /// missing target, wrong weapon id, dead or removed actor, dead or removed target, then
        /// range, then facing. Distance and FacingDot are set only for the two geometric failures
        /// and for success.
        /// </summary>
        private CombatEligibilityResult EvaluateEligibility(CombatAttackCommand command, CombatActorState actor, CombatActorState target)
        {
            if (actor == null) return new CombatEligibilityResult { Reason = "ACTOR_NOT_FOUND" };
            if (target == null) return new CombatEligibilityResult { Reason = "TARGET_NOT_FOUND" };
            // Uses an ordinal comparison against the current weapon fixture id, so an id that
            // differs only in letter case is rejected.
            if (!string.Equals(command.WeaponFixtureId, Weapon.FixtureId, StringComparison.Ordinal))
                return new CombatEligibilityResult { Reason = "WEAPON_FIXTURE_MISMATCH" };
            if (actor.IsDead) return new CombatEligibilityResult { Reason = "ACTOR_DEAD" };
            if (actor.IsRemoved) return new CombatEligibilityResult { Reason = "ACTOR_REMOVED" };
            if (target.IsDead) return new CombatEligibilityResult { Reason = "TARGET_DEAD" };
            if (target.IsRemoved) return new CombatEligibilityResult { Reason = "TARGET_REMOVED" };

            double distance = CombatVector3.Distance(actor.Position, target.Position);
            double facingDot = CombatVector3.FacingDot(actor.Position, actor.Forward, target.Position);
            // Strict greater-than, so a target exactly at AttackRange is still in range.
            if (distance > definition.AttackRange)
                return new CombatEligibilityResult { Reason = "OUT_OF_RANGE", Distance = distance, FacingDot = facingDot };
            // Also strict, so a facing value equal to MinimumFacingDot passes.
            if (facingDot < definition.MinimumFacingDot)
                return new CombatEligibilityResult { Reason = "FACING_REQUIREMENT_FAILED", Distance = distance, FacingDot = facingDot };
            return new CombatEligibilityResult { Eligible = true, Reason = "ELIGIBLE", Distance = distance, FacingDot = facingDot };
        }

        /// <summary>
        /// Only the two scenario actors can be found. Player is matched first, and a null or
        /// unknown id returns null.
        /// </summary>
        private CombatActorState FindActor(string actorId)
        {
            if (string.Equals(Player.ActorId, actorId, StringComparison.Ordinal)) return Player;
            if (string.Equals(Enemy.ActorId, actorId, StringComparison.Ordinal)) return Enemy;
            return null;
        }

        /// <summary>
        /// Stamps each record with the run id, the next sequence number and the current tick. It
        /// appends the record to the current Trace and returns it, so a caller such as Reset can
        /// adjust the record.
        /// </summary>
        private CombatEventRecord AddEvent(
            string eventType, string actorId, string targetId, string command,
            uint? rngBefore, int? rngValue, uint? rngAfter,
            string formula, string inputs, string output,
            int? healthBefore, int? healthAfter,
            string authority)
        {
            // DeathState and RemovalState always snapshot the enemy, whichever actor the event
            // targets.
            var record = new CombatEventRecord
            {
                ScenarioId = definition.ScenarioId,
                RunId = RunId,
                EventSequence = ++nextSequence,
                SimulationTick = simulationTick,
                EventType = eventType,
                ActorId = actorId,
                TargetId = targetId,
                Command = command,
                RngStateBefore = rngBefore,
                RngValueConsumed = rngValue,
                RngStateAfter = rngAfter,
                FormulaIdentifier = formula,
                FormulaInputs = inputs,
                FormulaOutput = output,
                HealthBefore = healthBefore,
                HealthAfter = healthAfter,
                DeathState = Enemy.IsDead,
                RemovalState = Enemy.IsRemoved,
                AuthorityReference = authority
            };
            Trace.Add(record);
            return record;
        }
    }
}
