/*
 * Holds a door's lock state and the rules for bashing or opening it, plus the records for a player
 * attack and the material check that decides whether a weapon can hurt certain creatures.
 * TryBashSourceLock defers to the bash resolver and unlocks only when it reports success.
 * TryOpenWithOutcome tries keys first, then named items, and otherwise reports why the door stays
 * shut. The weapon admission resolver maps a creature type to a minimum material index and
 * compares the equipped index against it.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime
{
    public sealed class ArenaDoorStateV01
    {
        public string StableDoorId { get; set; } = "";
        public bool Open { get; set; }
        public bool Locked { get; set; }
        public int? LockLevel { get; set; }
        public int? RequiredKeyId { get; set; }
        public string RequiredItemId { get; set; } = "";

        /// <summary>
        /// A door can be bashed only when it is locked, shut and has a numeric lock level, and it
        /// is not tied to a named item. A door with RequiredItemId set can never be bashed.
        /// </summary>
        public bool SourceBashEligible => Locked && !Open &&
            LockLevel.HasValue && string.IsNullOrWhiteSpace(RequiredItemId);

        public ArenaOriginalStaticDoorBashResolutionV01 TryBashSourceLock(byte strengthEncoded, int attackConsequence,
            int percentRoll)
        {
            // An ineligible door passes a null lock level, so the resolver still returns a result.
            // The door changes only when that result reports Opened.
            var resolution = ArenaOriginalStaticDoorBashRuntimeV01.ResolveLockedSourceDoor(
                SourceBashEligible ? LockLevel : null, strengthEncoded, attackConsequence, percentRoll);
            if (resolution.Opened)
            {
                Locked = false;
                Open = true;
            }
            return resolution;
        }

        /// <summary>
        /// The checks run in a fixed order: an unlocked door opens at once, a matching key is used,
        /// then each failure case is reported in turn. For example, a door locked at LockLevel 3,
        /// with no RequiredKeyId, no item and no key held, gives OrdinaryLocked with level 3 and
        /// the derived key id.
        /// </summary>
        public ArenaDoorOpenOutcomeV01 TryOpenWithOutcome(ArenaPlayerStateV01 player)
        {
            if (!Locked)
            {
                Open = true;
                return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.Opened, "", null, "", null);
            }

            ArenaDoorKeyRuntimeV01.ReconcileDoorIdentity(this);
            // An explicit RequiredKeyId wins; otherwise the key id is derived from the lock level,
            // and a door with neither has no key path.
            var requiredKeyId = RequiredKeyId ?? (LockLevel.HasValue
                ? ArenaDoorKeyRuntimeV01.ResolveKeyId(LockLevel.Value)
                : null);
            if (requiredKeyId is { } keyId && player.HasDoorKey(keyId))
            {
                // Opening with a key uses the key up, removing it from the player.
                player.RemoveDoorKey(keyId);
                Locked = false;
                Open = true;
                return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.Opened, "", null, "", requiredKeyId);
            }

            if (Locked && !string.IsNullOrWhiteSpace(RequiredItemId) &&
                player.Quantity(RequiredItemId) == 0)
            {
                return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.MissingKey,
                    RequiredItemId, null, "", null);
            }

            // This check comes before the missing-key case, so a plain numeric lock reports
            // OrdinaryLocked even when a derived key id exists.
            if (Locked && string.IsNullOrWhiteSpace(RequiredItemId) && LockLevel.HasValue)
            {
                return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.OrdinaryLocked, "", LockLevel, "", requiredKeyId);
            }

            // Reached when the player holds the named item, or when there is neither an item nor a
            // lock level; in the second case the key id can only come from RequiredKeyId.
            if (Locked && requiredKeyId.HasValue)
            {
                return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.MissingKey, "", null, "", requiredKeyId);
            }

            if (Locked && string.IsNullOrWhiteSpace(RequiredItemId))
            {
                return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.SourceSpecialLockUnresolved, "", null,
                    "UNRESOLVED_SOURCE_SPECIAL_LOCK", null);
            }

            // Only a door whose named item the player holds, and which has no key id, gets here;
            // the item is checked but not removed.
            Locked = false;
            Open = true;
            return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.Opened, "", null, "", null);
        }

        /// <summary>
        /// Keeps only whether the door opened and drops the outcome details.
        /// </summary>
        public bool TryOpen(ArenaPlayerStateV01 player) => TryOpenWithOutcome(player).Opened;
    }

    /// <summary>
    /// The critical fields default to a non-critical hit: multiplier 1, threshold 0 and roll -1.
    /// The wear and material fields use -1 when no value was supplied.
    /// </summary>
    public sealed record ArenaPlayerAttackImpactV01(
        ArenaActorRuntimeStateV01 Target,
        bool HitRollPassed,
        int Damage,
        bool TargetDefeated,
        bool CriticalStrike = false,
        int CriticalMultiplier = 1,
        int CriticalThreshold = 0,
        int CriticalPercentRoll = -1)
    {
        public int WeaponWearDamage { get; init; } = -1;
        public bool WeaponWearCommitted { get; init; }
        public bool PhysicalMaterialBlocked { get; init; }
        public int RequiredMaterialIndex { get; init; } = -1;
        public int EquippedMaterialIndex { get; init; } = -1;
    }

    public sealed record ArenaOriginalPhysicalWeaponAdmissionResultV01(
        bool Restricted,
        bool Admitted,
        int RequiredMaterialIndex,
        int EquippedMaterialIndex,
        bool SilverAlternative);

    /// <summary>
    /// Material indices rise from Iron 0 to Mithril 5, and admission compares them by number, so
    /// any material at or above the requirement passes.
    /// </summary>
    public static class ArenaOriginalPhysicalWeaponAdmissionRuntimeV01
    {
        public const int Iron = 0, Steel = 1, Silver = 2;
        public const int Elven = 3, Dwarven = 4, Mithril = 5;
        public const byte IceGolemType = 16, StoneGolemType = 17, IronGolemType = 18, FireDaemonType = 19,
            MedusaType = 20, VampireType = 21, LichType = 22;

        public static ArenaOriginalPhysicalWeaponAdmissionResultV01 Resolve(
            byte targetOriginalDynamicActorType, int? equippedMaterialIndex)
        {
            // Any type outside these seven maps to -1, which means the target is unrestricted and
            // any weapon is admitted.
            var required = targetOriginalDynamicActorType switch
            {
                IceGolemType => Elven,
                StoneGolemType => Dwarven,
                IronGolemType => Mithril,
                FireDaemonType => Mithril,
                MedusaType => Dwarven,
                VampireType => Dwarven,
                LichType => Mithril,
                _ => -1,
            };
            var equipped = equippedMaterialIndex ?? -1;
            if (required < 0)
                return new(false, true, required, equipped, false);
            var silverVampire = targetOriginalDynamicActorType == VampireType && equippedMaterialIndex == Silver;
            // A null equipped index makes the lifted comparison false, so it is never admitted.
            // Example: a stone golem needs Dwarven 4, so Elven 3 fails and Mithril 5 passes; a
            // vampire also accepts Silver 2.
            var admitted = silverVampire || equippedMaterialIndex >= required;
            return new(true, admitted, required, equipped, silverVampire);
        }
    }
}
