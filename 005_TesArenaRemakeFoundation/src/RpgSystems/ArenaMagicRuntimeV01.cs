using System;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The magic runtime's time and damage rules. Active effects count down one tick per game minute;
/// an effect at zero ticks stays in the list as expired (the effect checks all require ticks
/// above zero). A periodic effect (disease) also counts down to its next pulse and restarts the
/// count at its interval. The magical shield soaks incoming damage point for point.
/// </summary>
public static class ArenaMagicRuntimeV01
{
    public static void AdvanceEffects(ArenaGlobalRpgStateV01 state, int elapsedMinutes)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (elapsedMinutes < 0) throw new ArgumentOutOfRangeException(nameof(elapsedMinutes));
        if (elapsedMinutes == 0) return;
        foreach (ArenaActiveSpellEffectV01 effect in state.ActiveEffects)
        {
            if (effect.RemainingTicks <= 0) continue;
            int minutes = Math.Min(elapsedMinutes, effect.RemainingTicks);
            effect.RemainingTicks -= minutes;
            if (effect.PeriodicIntervalMinutes > 0)
            {
                // Pulses fall due inside the elapsed span while the effect still runs.
                long untilNext = (long)effect.MinutesUntilNextPulse - minutes;
                while (untilNext <= 0)
                    untilNext += effect.PeriodicIntervalMinutes;
                effect.MinutesUntilNextPulse = (int)untilNext;
            }
        }
    }

    /// <summary>
    /// The shield takes as much of the damage as it has points for; the rest is returned for the
    /// caller to apply to health. Negative damage throws.
    /// </summary>
    public static int ConsumeMagicalShield(ArenaGlobalRpgStateV01 state, int damage)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (damage < 0) throw new ArgumentOutOfRangeException(nameof(damage));
        int absorbed = Math.Min(damage, (int)state.MagicalShieldPoints);
        state.MagicalShieldPoints = (ushort)(state.MagicalShieldPoints - absorbed);
        return damage - absorbed;
    }
}
