/*
 * Applies one lava damage pulse to a player's RPG state, changing that state in place and
 * returning a record of the outcome. ApplyPulse tests its cases in a fixed order: dead player,
 * active fire protection, positive magical shield, then health. A single pulse reduces either the
 * shield or health, never both, and neither value drops below zero.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Foundation product-side lava hazard semantics only.
    /// </summary>
    public static class ArenaLavaHazardProductRuntimeV01
    {
        public const int SourceDamagePerPulse = 3;

        private const int FireProtectionEffectId = 10;
        private const int FireElementId = 0;

        /// <summary>
        /// True only when some effect has both the fire protection id and the fire element id and
        /// still has ticks left; a matching effect at zero ticks does not count.
        /// </summary>
        public static bool HasActiveFireProtection(ArenaGlobalRpgStateV01 player)
            => player.ActiveEffects.Any(effect =>
                effect.EffectId == FireProtectionEffectId
                && effect.ElementId == FireElementId
                && effect.RemainingTicks > 0);

        public static ArenaLavaHazardResultV01 ApplyPulse(ArenaGlobalRpgStateV01 player)
        {
            var healthBefore = player.Health;
            var shieldBefore = player.MagicalShieldPoints;
            // Tested before protection, so a player at zero or lower health gets
            // PLAYER_ALREADY_DEAD even if protected; nothing changes and DamageApplied is 0.
            if (healthBefore <= 0)
            {
                return new ArenaLavaHazardResultV01(
                    false,
                    false,
                    "PLAYER_ALREADY_DEAD",
                    healthBefore,
                    healthBefore,
                    shieldBefore,
                    shieldBefore,
                    0);
            }
            // Tested before the shield, so protection leaves both shield and health untouched;
            // Committed is false while FireProtected is true.
            if (HasActiveFireProtection(player))
            {
                return new ArenaLavaHazardResultV01(
                    false,
                    true,
                    "LAVA_FIRE_PROTECTED",
                    healthBefore,
                    healthBefore,
                    shieldBefore,
                    shieldBefore,
                    0);
            }
            if (shieldBefore > 0)
            {
                // The shield takes the whole pulse even when it is smaller, and the excess does
                // not reach health: a shield of 2 becomes 0, DamageApplied is 2, and health is
                // unchanged.
                player.MagicalShieldPoints = (ushort)Math.Max(0, shieldBefore - SourceDamagePerPulse);
                return new ArenaLavaHazardResultV01(
                    true,
                    false,
                    "LAVA_SHIELD_DAMAGE_COMMITTED",
                    healthBefore,
                    healthBefore,
                    shieldBefore,
                    player.MagicalShieldPoints,
                    shieldBefore - player.MagicalShieldPoints);
            }
            // Clamped at zero: health 2 becomes 0 and DamageApplied reports 2, not 3.
            player.Health = Math.Max(0, healthBefore - SourceDamagePerPulse);
            return new ArenaLavaHazardResultV01(
                true,
                false,
                "LAVA_HEALTH_DAMAGE_COMMITTED",
                healthBefore,
                player.Health,
                shieldBefore,
                shieldBefore,
                healthBefore - player.Health);
        }
    }

    /// <summary>
    /// DamageApplied equals the drop in whichever of shield or health the pulse hit, so it can be
    /// less than SourceDamagePerPulse.
    /// </summary>
    public sealed record ArenaLavaHazardResultV01(
        bool Committed,
        bool FireProtected,
        string Code,
        int HealthBefore,
        int HealthAfter,
        ushort ShieldBefore,
        ushort ShieldAfter,
        int DamageApplied);
}
