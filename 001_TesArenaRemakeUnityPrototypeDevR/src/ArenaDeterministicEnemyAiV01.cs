using System;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The seeded state machine of a hostile creature: dormant until the player is near and in
    /// line of effect, then it walks toward the player, winds up, strikes (a hit roll by the
    /// combat hit rule, CombatScenarioState.HitChances) and recovers; pain
    /// interrupts it briefly and a killing blow starts the death animation, after which the actor
    /// becomes a corpse. Positions are Arena units (128 per cell).
    /// Plain choices, stated where made: the activation range, reach, walking speed and phase
    /// lengths are not taken from any table, and this machine casts no spells.
    /// </summary>
    public static class ArenaDeterministicEnemyAiV01
    {
        public const int ActivationRange = 1024;
        public const int AttackReach = 160;
        public const double PainSeconds = 0.25;
        public const double WindupSeconds = 0.3;
        public const double RecoverySeconds = 0.3;
        private const int FirstAttackFrame = 8;
        private const int ImpactAttackFrame = 9;
        private const int RecoveryAttackFrame = 10;

        /// <summary>
        /// Deals damage. A living actor at zero health or below starts dying; otherwise it flinches
        /// and notices the player.
        /// </summary>
        public static void ApplyPain(ArenaActorRuntimeStateV01 state, int damage)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (!state.Alive || damage <= 0) return;
            state.Health -= damage;
            state.TargetAcquired = true;
            state.StateSeconds = 0d;
            state.ImpactCommitted = false;
            if (state.Health <= 0)
            {
                state.Health = 0;
                state.Alive = false;
                state.State = ArenaAiState.Dying;
                return;
            }
            state.State = ArenaAiState.PainReaction;
        }

        public static void CommitCorpse(ArenaActorRuntimeStateV01 state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            state.Alive = false;
            state.State = ArenaAiState.CorpseOrRemnant;
            state.StateSeconds = 0d;
        }

        public static ArenaEnemyAiTickV01 Tick(
            ArenaActorRuntimeStateV01 state,
            ArenaActorProfileV01 profile,
            ArenaPoint2 player,
            double seconds,
            IArenaRuntimeCollision collision,
            ArenaRuntimeRng rng,
            ArenaEnemyAttackDefenseV01 defense,
            bool playerTargetSuppressed,
            bool spellSuppressed)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            var idle = new ArenaEnemyAiTickV01(false, state.Position, false, 0, -1);
            if (!state.Alive || state.SimulationFrozen || player == null || seconds <= 0d) return idle;
            state.StateSeconds += seconds;
            int distance = ArenaOriginalAiMath.ApproximateDistance(state.Position, player);
            state.LastPursuitMetric = distance;
            state.LastTargetPosition = player;
            switch (state.State)
            {
                case ArenaAiState.PainReaction:
                    if (state.StateSeconds >= PainSeconds) Enter(state, ArenaAiState.MoveTowardTarget);
                    return idle;
                case ArenaAiState.AttackWindup:
                    if (state.StateSeconds < WindupSeconds) return idle;
                    Enter(state, ArenaAiState.AttackImpact);
                    state.AttackFrame = ImpactAttackFrame;
                    return idle;
                case ArenaAiState.AttackImpact:
                    Enter(state, ArenaAiState.AttackRecovery);
                    state.AttackFrame = RecoveryAttackFrame;
                    if (playerTargetSuppressed || distance > AttackReach) return idle;
                    // The combat hit rule against the player: the two levels and a monk or acrobat
                    // player's adjustment (class 9 or 12 in the full class code's low five bits).
                    if (defense != null)
                    {
                        var (chanceOne, chanceTwo) = CombatScenarioState.HitChances(
                            new CombatActorState { Level = profile.LevelRaw },
                            new CombatActorState { Level = defense.StoredLevel, UsesMonkOrAcrobatHitAdjustment = (defense.FullClassCode & 0x1F) is 9 or 12 },
                            0);
                        if (rng.NextBelow(256) >= Math.Max(chanceOne, chanceTwo)) return idle;
                    }
                    state.ImpactCommitted = true;
                    int damage = profile.DamageMaximumExclusive > profile.DamageMinimumInclusive
                        ? rng.NextOriginalRangeExclusive(profile.DamageMinimumInclusive, profile.DamageMaximumExclusive)
                        : profile.DamageMinimumInclusive;
                    return new ArenaEnemyAiTickV01(false, state.Position, true, damage, -1);
                case ArenaAiState.AttackRecovery:
                    if (state.StateSeconds >= RecoverySeconds)
                    {
                        Enter(state, ArenaAiState.MoveTowardTarget);
                        state.AttackFrame = FirstAttackFrame;
                    }
                    return idle;
                case ArenaAiState.MoveTowardTarget:
                    if (playerTargetSuppressed)
                    {
                        state.TargetAcquired = false;
                        Enter(state, ArenaAiState.Dormant);
                        return idle;
                    }
                    if (distance <= AttackReach)
                    {
                        Enter(state, ArenaAiState.AttackWindup);
                        state.AttackFrame = FirstAttackFrame;
                        return idle;
                    }
                    return Step(state, profile, player, seconds, collision);
                case ArenaAiState.Dormant:
                case ArenaAiState.ReturnToIdle:
                    if (!playerTargetSuppressed && distance <= ActivationRange &&
                        (collision == null || collision.HasLineOfEffect(state.Position, player)))
                    {
                        state.TargetAcquired = true;
                        state.ActiveHostileBehavior = true;
                        Enter(state, ArenaAiState.MoveTowardTarget);
                    }
                    return idle;
                default:
                    return idle;
            }
        }

        private static void Enter(ArenaActorRuntimeStateV01 state, ArenaAiState next)
        {
            state.State = next;
            state.StateSeconds = 0d;
        }

        /// <summary>
        /// Walks along the longer axis toward the player, or the other axis when that is blocked;
        /// a blocking door is asked to open. Speed is 64 units per second plus the raw speed
        /// attribute (plain choice).
        /// </summary>
        private static ArenaEnemyAiTickV01 Step(
            ArenaActorRuntimeStateV01 state,
            ArenaActorProfileV01 profile,
            ArenaPoint2 player,
            double seconds,
            IArenaRuntimeCollision collision)
        {
            int stride = Math.Max(1, (int)Math.Round((64 + profile.SpeedRaw) * seconds));
            int dx = player.X - state.Position.X;
            int dy = player.Y - state.Position.Y;
            var primary = Math.Abs(dx) >= Math.Abs(dy)
                ? Offset(state.Position, Math.Sign(dx) * Math.Min(stride, Math.Abs(dx)), 0)
                : Offset(state.Position, 0, Math.Sign(dy) * Math.Min(stride, Math.Abs(dy)));
            var alternate = Math.Abs(dx) >= Math.Abs(dy)
                ? Offset(state.Position, 0, Math.Sign(dy) * Math.Min(stride, Math.Abs(dy)))
                : Offset(state.Position, Math.Sign(dx) * Math.Min(stride, Math.Abs(dx)), 0);
            var requested = primary;
            if (collision != null && collision.Blocks(primary))
            {
                if (collision.IsDoor(primary))
                {
                    collision.RequestDoorOpen(primary);
                    state.TotalDoorRequests++;
                }
                requested = alternate;
                state.TotalAlternateSteps++;
            }
            state.LastRequestedDisplacement = Offset(requested, -state.Position.X, -state.Position.Y);
            if ((requested.X == state.Position.X && requested.Y == state.Position.Y) ||
                (collision != null && collision.Blocks(requested)))
            {
                state.TotalRejectedMovementUpdates++;
                state.ConsecutiveZeroProgressUpdates++;
                state.LastMovementOutcome = "BLOCKED";
                return new ArenaEnemyAiTickV01(false, state.Position, false, 0, -1);
            }
            state.TotalMovementCommits++;
            state.ConsecutiveZeroProgressUpdates = 0;
            state.LastAcceptedDisplacement = state.LastRequestedDisplacement;
            state.LastMovementOutcome = "MOVED";
            return new ArenaEnemyAiTickV01(true, requested, false, 0, -1);
        }

        private static ArenaPoint2 Offset(ArenaPoint2 point, int dx, int dy)
        {
            return new ArenaPoint2 { X = point.X + dx, Y = point.Y + dy };
        }
    }
}
