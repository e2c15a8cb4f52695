using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One player attack: requested with the weapon's damage range, reach and modifiers, it winds
    /// up, strikes once (every recipient in reach and line of effect is resolved with a hit roll,
    /// the weapon-material admission, a critical-strike roll and the strength and critical damage
    /// words) and recovers. A bow shot strikes nothing itself; its snapshot resolves the arrow's
    /// collision later. Draws come from the caller's seeded stream in recipient order.
    /// The hit roll follows the combat hit rule (CombatScenarioState.HitChances) from the two
    /// levels and a monk or acrobat target's adjustment.
    /// Plain choices, stated where made: the phase lengths and the bow recovery.
    /// </summary>
    public sealed class ArenaPlayerAttackRuntimeV01
    {
        public const double WindupSeconds = 0.2;
        public const double MeleeRecoverySeconds = 0.3;

        private double elapsed;
        private double recoverySeconds = MeleeRecoverySeconds;
        private bool ranged;
        private byte fullClassCode;
        private byte storedLevel;
        private int? originalItemId;
        private int artifactDamageDivisor = 1;
        private Func<int, bool> weaponDegradation;
        private int? weaponMaterialIndex;
        private int strengthAddend;

        public ArenaWeaponState State { get; private set; } = ArenaWeaponState.ReadyIdle;
        public bool ImpactCommitted { get; private set; }
        public ArenaAttackFamilyV02 Family { get; private set; } = ArenaAttackFamilyV02.None;
        public string WeaponDefinitionId { get; private set; } = "UNARMED";
        public int DamageMinimumInclusive { get; private set; }
        public int DamageMaximumExclusive { get; private set; }
        public int MaximumRangeStored { get; private set; }
        /// <summary>Strength and racial addends, added to every rolled damage.</summary>
        public int EffectiveDamageModifier { get; private set; }

        /// <summary>Plain choice: a bow recovers in one second less an eighth of a second per 64 speed, at least a quarter second.</summary>
        public static double BowRecoverySeconds(byte speedEncoded)
        {
            return Math.Max(0.25, 1.0 - speedEncoded / 512.0);
        }

        public bool Request(
            ArenaPlayerStateV01 player,
            ArenaAttackFamilyV02 family,
            string weaponDefinitionId,
            int lowDamage,
            int highDamage,
            int range,
            byte fullClassCode,
            byte storedLevel,
            int? originalItemId,
            int artifactDamageDivisor,
            Func<int, bool> weaponDegradation,
            int? weaponMaterialIndex,
            double? bowRecoverySeconds,
            int strengthDamageAddend,
            int racialDamageAddend)
        {
            if (player == null || !player.Alive || State == ArenaWeaponState.Attacking || State == ArenaWeaponState.Recovery) return false;
            if (range <= 0 || highDamage < lowDamage) return false;
            Family = family;
            WeaponDefinitionId = string.IsNullOrWhiteSpace(weaponDefinitionId) ? "UNARMED" : weaponDefinitionId;
            DamageMinimumInclusive = lowDamage;
            DamageMaximumExclusive = highDamage + 1;
            MaximumRangeStored = range;
            EffectiveDamageModifier = strengthDamageAddend + racialDamageAddend;
            this.fullClassCode = fullClassCode;
            this.storedLevel = storedLevel;
            this.originalItemId = originalItemId;
            this.artifactDamageDivisor = Math.Max(1, artifactDamageDivisor);
            this.weaponDegradation = weaponDegradation;
            this.weaponMaterialIndex = weaponMaterialIndex;
            strengthAddend = strengthDamageAddend;
            ranged = bowRecoverySeconds.HasValue;
            recoverySeconds = bowRecoverySeconds ?? MeleeRecoverySeconds;
            elapsed = 0d;
            ImpactCommitted = false;
            State = ArenaWeaponState.Attacking;
            player.WeaponState = ArenaWeaponState.Attacking;
            return true;
        }

        /// <summary>
        /// Advances the attack. The tick that ends the wind-up commits the strike and returns its
        /// impacts; every other tick returns none.
        /// </summary>
        public IReadOnlyList<ArenaPlayerAttackImpactV01> TickMany(
            ArenaPlayerStateV01 player,
            IReadOnlyList<ArenaActorRuntimeStateV01> recipients,
            float deltaTime,
            IArenaRuntimeCollision collision,
            ArenaRuntimeRng rng)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            var impacts = new List<ArenaPlayerAttackImpactV01>();
            if (State != ArenaWeaponState.Attacking && State != ArenaWeaponState.Recovery) return impacts;
            elapsed += Math.Max(0f, deltaTime);
            if (State == ArenaWeaponState.Attacking && elapsed >= WindupSeconds)
            {
                ImpactCommitted = true;
                State = ArenaWeaponState.Recovery;
                player.WeaponState = ArenaWeaponState.Recovery;
                elapsed = 0d;
                if (!ranged && recipients != null)
                {
                    foreach (var target in recipients)
                    {
                        if (target == null || !target.Alive || target.Position == null || player.Position == null) continue;
                        if (ArenaOriginalAiMath.ApproximateDistance(player.Position, target.Position) > MaximumRangeStored) continue;
                        if (collision != null && !collision.HasLineOfEffect(player.Position, target.Position)) continue;
                        impacts.Add(Resolve(target, rng));
                    }
                }
                return impacts;
            }
            if (State == ArenaWeaponState.Recovery && elapsed >= recoverySeconds)
            {
                State = ArenaWeaponState.ReadyIdle;
                player.WeaponState = ArenaWeaponState.ReadyIdle;
            }
            return impacts;
        }

        /// <summary>A copy of this attack as released, for an arrow that resolves after the attack has moved on.</summary>
        public ArenaPlayerAttackRuntimeV01 CreateProjectileSnapshot()
        {
            return (ArenaPlayerAttackRuntimeV01)MemberwiseClone();
        }

        public IReadOnlyList<ArenaPlayerAttackImpactV01> ResolveProjectileCollision(
            ArenaPlayerStateV01 player,
            ArenaActorRuntimeStateV01 target,
            ArenaRuntimeRng rng)
        {
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            if (player == null || !player.Alive || target == null || !target.Alive) return Array.Empty<ArenaPlayerAttackImpactV01>();
            return new[] { Resolve(target, rng) };
        }

        private ArenaPlayerAttackImpactV01 Resolve(ArenaActorRuntimeStateV01 target, ArenaRuntimeRng rng)
        {
            int targetLevel = target.HumanoidGenerationInputs?.SourceActorLevel
                ?? ArenaCreatureCombatAuthorityRegistryV01.Require(target.OriginalDynamicActorType).LevelRaw;
            // Classes 9 and 12 are the acrobat and the monk (the source class order).
            var (chanceOne, chanceTwo) = CombatScenarioState.HitChances(
                new CombatActorState { Level = storedLevel },
                new CombatActorState { Level = targetLevel, UsesMonkOrAcrobatHitAdjustment = target.HumanoidGenerationInputs?.OriginalClassId is 9 or 12 },
                0);
            bool hit = rng.NextBelow(256) < Math.Max(chanceOne, chanceTwo);
            if (!hit) return new ArenaPlayerAttackImpactV01(target, false, 0, false);
            var admission = ArenaOriginalPhysicalWeaponAdmissionRuntimeV01.Resolve(target.OriginalDynamicActorType, weaponMaterialIndex);
            if (!admission.Admitted)
                return new ArenaPlayerAttackImpactV01(target, true, 0, false)
                {
                    PhysicalMaterialBlocked = true,
                    RequiredMaterialIndex = admission.RequiredMaterialIndex,
                    EquippedMaterialIndex = admission.EquippedMaterialIndex
                };
            var critical = ArenaOriginalCriticalStrikeRuntimeV01.IsEligible(fullClassCode, originalItemId)
                ? ArenaOriginalCriticalStrikeRuntimeV01.ResolveEligible(fullClassCode, storedLevel, originalItemId, rng.NextUInt16())
                : ArenaOriginalCriticalStrikeRuntimeV01.NotEligible(fullClassCode);
            int rolled = DamageMaximumExclusive > DamageMinimumInclusive
                ? rng.NextOriginalRangeExclusive(DamageMinimumInclusive, DamageMaximumExclusive)
                : DamageMinimumInclusive;
            int racial = EffectiveDamageModifier - strengthAddend;
            ushort word = ArenaOriginalPlayerPhysicalDamageRuntimeV01.WithStrength(rolled + racial, strengthAddend, critical.DamageMultiplier);
            int damage = Math.Max(0, (int)(short)word) / artifactDamageDivisor;
            target.Health = ArenaOriginalPlayerPhysicalDamageRuntimeV01.HealthAfterDamageWord(target.Health, (ushort)damage);
            bool wearCommitted = weaponDegradation != null && weaponDegradation(damage);
            return new ArenaPlayerAttackImpactV01(target, true, damage, target.Health <= 0,
                critical.CriticalStrike, critical.DamageMultiplier, critical.Threshold, critical.PercentRoll)
            {
                WeaponWearDamage = damage,
                WeaponWearCommitted = wearCommitted,
                RequiredMaterialIndex = admission.RequiredMaterialIndex,
                EquippedMaterialIndex = admission.EquippedMaterialIndex
            };
        }
    }
}
