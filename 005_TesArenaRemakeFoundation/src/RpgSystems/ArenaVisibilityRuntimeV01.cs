/*
 * Decides whether enemies should ignore the player, based on timed effects in the player's
 * ActiveEffects list and an exposure countdown that cancels invisibility after a physical hit.
 * RecordSuccessfulPhysicalHit starts that countdown and removes breakable effect 5 entries.
 * AdvanceExposure and AdvanceExposureSeconds run the countdown down in whole ticks, carrying
 * leftover fractions between calls.
 */
using System;
using System.Linq;

namespace TesArenaRemake.Foundation.RpgSystems
{
    public static class ArenaVisibilityRuntimeV01
    {
        /// <summary>
        /// SourceKind tags checked by RecordHostileHit. Only effects tagged with the first tag are
        /// removed on a hostile hit.
        /// </summary>
        public const string NonTargetBreaksOnHostileHit = "ORIGINAL_NON_TARGET_BREAKS_ON_HOSTILE_HIT";
        public const string NonTargetRetainedOnHostileHit = "ORIGINAL_NON_TARGET_RETAINED_ON_HOSTILE_HIT";

        public static bool IsNonTarget(ArenaGlobalRpgStateV01 player)
        {
            if (player == null) return false;
            return player.ActiveEffects.Any(value => value.EffectId == 5 && value.RemainingTicks > 0);
        }

        public static bool IsInvisible(ArenaGlobalRpgStateV01 player)
        {
            if (player == null) return false;
            return player.ActiveEffects.Any(value => value.EffectId == 15 && value.RemainingTicks > 0);
        }

        /// <summary>
        /// Effect 5 suppresses targeting for every actor type. Effect 15 suppresses it only while
        /// no exposure is pending, and never for the six listed types.
        /// </summary>
        public static bool SuppressesEnemyTarget(ArenaGlobalRpgStateV01 player, byte originalActorType)
        {
            if (IsNonTarget(player)) return true;
            if (!IsInvisible(player) || player.InvisibilityExposureTicks > 0) return false;
            return originalActorType != 20 && originalActorType != 12 && originalActorType != 15 &&
                originalActorType != 23 && originalActorType != 22 && originalActorType != 42;
        }

        public static void RecordSuccessfulPhysicalHit(ArenaGlobalRpgStateV01 player)
        {
            // At the rate of 14 ticks per second used below, 20 ticks is about 1.43 seconds.
            player.InvisibilityExposureTicks = 20;
            player.InvisibilityExposureFraction = 0.0d;
            RecordHostileHit(player);
        }

        public static void RecordHostileHit(ArenaGlobalRpgStateV01 player)
        {
            player.ActiveEffects.RemoveAll(value =>
                value.EffectId == 5 && value.SourceKind == NonTargetBreaksOnHostileHit);
        }

        public static void AdvanceExposure(ArenaGlobalRpgStateV01 player, int ticks)
        {
            if (ticks < 0) throw new ArgumentOutOfRangeException("ticks");
            player.InvisibilityExposureTicks = Math.Max(0, player.InvisibilityExposureTicks - ticks);
            if (player.InvisibilityExposureTicks == 0) player.InvisibilityExposureFraction = 0.0d;
        }

        public static void AdvanceExposureSeconds(ArenaGlobalRpgStateV01 player, double elapsedSeconds)
        {
            if (elapsedSeconds < 0.0d || double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds))
                throw new ArgumentOutOfRangeException("elapsedSeconds");
            if (player.InvisibilityExposureTicks <= 0) return;
            // Converts seconds to ticks at 14 per second and adds the remainder carried from
            // earlier calls. Example: a fraction of 0.5 plus 0.1 s gives 1.9, so one tick is
            // consumed and 0.9 is carried.
            var exact = player.InvisibilityExposureFraction + elapsedSeconds * 14.0d;
            // Reaching the remaining count ends exposure, and AdvanceExposure then clears the
            // fraction.
            if (exact >= player.InvisibilityExposureTicks)
            {
                AdvanceExposure(player, player.InvisibilityExposureTicks);
                return;
            }
            var whole = (int)Math.Floor(exact);
            player.InvisibilityExposureFraction = exact - whole;
            AdvanceExposure(player, whole);
        }
    }
}
