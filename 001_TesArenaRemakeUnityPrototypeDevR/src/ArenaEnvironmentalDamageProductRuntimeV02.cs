/*
 * Applies environmental damage to the player's health and returns whether it committed, how much
 * it applied and a reason code.
 */
using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Damage from the world (traps, hazards) taken straight off the player's health, never below zero.</summary>
    public static class ArenaEnvironmentalDamageProductRuntimeV02
    {
        public static ArenaEnvironmentalDamageResultV02 Apply(ArenaGlobalRpgStateV01 player, int damage)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            if (damage <= 0) return new ArenaEnvironmentalDamageResultV02(false, 0, "NO DAMAGE");
            if (player.Health <= 0) return new ArenaEnvironmentalDamageResultV02(false, 0, "PLAYER ALREADY DOWN");
            // Clamps to the remaining health: 7 damage against 5 health applies 5 and leaves 0,
            // while zero or negative damage and a downed player change nothing.
            int applied = Math.Min(damage, player.Health);
            player.Health -= applied;
            return new ArenaEnvironmentalDamageResultV02(true, applied, "ENVIRONMENTAL DAMAGE APPLIED");
        }
    }
}
