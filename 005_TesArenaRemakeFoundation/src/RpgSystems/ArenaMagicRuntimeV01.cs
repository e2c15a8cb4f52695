using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The magic runtime's time and damage rules. Active effects count down one tick per game minute;
/// an effect at zero ticks stays in the list as expired (the effect checks all require ticks
/// above zero). A periodic effect (disease) also counts down to its next pulse and restarts the
/// count at its interval. The magical shield soaks incoming damage point for point.
/// A cast is prepared first (silence, target and magicka checks, then the magicka debit) and
/// resolved later on its recipient or, for area spells, on every candidate in reach. Spells,
/// effects and subtypes come from the registry the caller hands in; the effects whose ids the
/// rules name elsewhere act as those rules read them (0 condition, 5 non-target, 10 element
/// resistance, 17 light, 22 absorption, 23 reflection, 24 spell resistance) and 4 deals damage;
/// every other effect is held on the recipient as an active effect for its duration.
/// Each effect slot rolls its magnitude from its parameters: minimum P0 and maximum P1, raised by
/// P2 and P3 for every P4 levels of the caster, and lasts P5 ticks.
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
    public const byte ConditionEffectId = (byte)ArenaSpellEffectKindV01.ApplyDisease;
    public const byte DamageEffectId = 4;
    public const byte NonTargetEffectId = 5;
    public const byte ElementResistanceEffectId = (byte)ArenaSpellEffectKindV01.ElementResistance;
    public const byte LightEffectId = 17;
    public const byte AbsorptionEffectId = 22;
    public const byte ReflectionEffectId = 23;
    public const byte SpellResistanceEffectId = 24;
    /// <summary>Plain choice: an area spell reaches one cell (128 arena units) from its centre on each axis.</summary>
    public const int AreaReachUnits = ArenaCoordinateBridgeV01.ArenaUnitsPerCell;

    /// <summary>
    /// Checks that the caster may cast the spell now and debits its casting cost. A silenced
    /// caster, a missing target and too little magicka are rejected with nothing debited; a
    /// prepared cast carries its cost as the spell point value it delivers.
    /// </summary>
    public static ArenaPreparedCastV01 PrepareCast(ArenaGlobalRpgStateV01 caster, ArenaSpellDefinitionV01 spell, bool targetAvailable)
    {
        if (caster == null) throw new ArgumentNullException(nameof(caster));
        if (spell == null) throw new ArgumentNullException(nameof(spell));
        if (caster.Silenced)
            return new ArenaPreparedCastV01(false, ArenaEffectResolutionV01.RejectedSilenced, 0, spell.OriginalId, spell.Target, "MAGIC_CASTER_SILENCED");
        if (!targetAvailable)
            return new ArenaPreparedCastV01(false, ArenaEffectResolutionV01.RejectedInvalidTarget, 0, spell.OriginalId, spell.Target, "MAGIC_TARGET_UNAVAILABLE");
        int cost = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, caster.StoredLevel);
        if (caster.Magicka < cost)
            return new ArenaPreparedCastV01(false, ArenaEffectResolutionV01.RejectedNoMagicka, 0, spell.OriginalId, spell.Target, "MAGIC_NOT_ENOUGH_MAGICKA");
        caster.Magicka -= cost;
        return new ArenaPreparedCastV01(true, ArenaEffectResolutionV01.Applied, cost, spell.OriginalId, spell.Target, "MAGIC_CAST_PREPARED")
        {
            IncomingSpellPointValue = cost
        };
    }

    /// <summary>
    /// Prepares and resolves the registry spell with the given id on the target (the caster itself
    /// when the target is null).
    /// </summary>
    public static ArenaCastResultV01 Cast(
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 caster,
        int spellId,
        ArenaGlobalRpgStateV01 target,
        bool targetAvailable)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        ArenaSpellDefinitionV01 spell = registry.Spell(spellId);
        ArenaPreparedCastV01 prepared = PrepareCast(caster, spell, targetAvailable);
        return ResolvePreparedCast(registry, caster, spell, target, prepared);
    }

    /// <summary>
    /// Applies a prepared cast to its recipient (the caster when target is null). A cast that was
    /// not prepared applies nothing and reports its rejection.
    /// </summary>
    public static ArenaCastResultV01 ResolvePreparedCast(
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 caster,
        ArenaSpellDefinitionV01 spell,
        ArenaGlobalRpgStateV01 target,
        ArenaPreparedCastV01 prepared)
    {
        RequirePreparedArguments(registry, caster, spell, prepared);
        if (!prepared.Prepared)
            return new ArenaCastResultV01 { Resolution = prepared.Resolution, SpellId = spell.OriginalId, Telemetry = prepared.Telemetry };
        var rng = new ArenaRpgRngV01(caster.RngState) { ConsumptionCount = caster.RngConsumptionCount };
        ArenaCastResultV01 result = ApplySpell(registry, caster, spell, target ?? caster, prepared, rng);
        caster.RngState = rng.State;
        caster.RngConsumptionCount = rng.ConsumptionCount;
        return result;
    }

    /// <summary>
    /// Applies a prepared area cast to every candidate within AreaReachUnits of (x, y) on both
    /// axes, except the caster's own state and candidates without a state. Each selected recipient
    /// gets its own result; the magicka is counted once.
    /// </summary>
    public static ArenaAreaCastResultV01 ResolvePreparedAreaCast(
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 caster,
        ArenaSpellDefinitionV01 spell,
        ushort x,
        ushort y,
        IEnumerable<ArenaAreaActorV01> candidates,
        ArenaPreparedCastV01 prepared)
    {
        RequirePreparedArguments(registry, caster, spell, prepared);
        if (candidates == null) throw new ArgumentNullException(nameof(candidates));
        if (!prepared.Prepared)
            return new ArenaAreaCastResultV01 { Resolution = prepared.Resolution, Telemetry = prepared.Telemetry };
        var selected = candidates
            .Where(value => value != null && value.State != null && !ReferenceEquals(value.State, caster)
                && Math.Abs(value.X - x) <= AreaReachUnits && Math.Abs(value.Y - y) <= AreaReachUnits)
            .Select(value => value.State)
            .Distinct()
            .ToList();
        var rng = new ArenaRpgRngV01(caster.RngState) { ConsumptionCount = caster.RngConsumptionCount };
        var results = selected.Select(recipient => ApplySpell(registry, caster, spell, recipient, prepared, rng)).ToList();
        caster.RngState = rng.State;
        caster.RngConsumptionCount = rng.ConsumptionCount;
        return new ArenaAreaCastResultV01
        {
            Resolution = ArenaEffectResolutionV01.Applied,
            MagickaCost = prepared.MagickaCost,
            RecipientsSelected = selected.Count,
            RecipientResults = results,
            Telemetry = "MAGIC_AREA_RESOLVED:" + selected.Count
        };
    }

    /// <summary>
    /// Keeps the current pools inside the maximums after the effective attributes changed: health,
    /// magicka and stored fatigue are cut back to their maximums, never raised. The repository
    /// holds no rule deriving the maximums from attributes, so they stay as stored.
    /// </summary>
    public static void RefreshDerivedFromEffectiveAttributes(ArenaGlobalRpgStateV01 state)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var derived = state.Derived ?? throw new InvalidOperationException("DERIVED_STATS_REQUIRED");
        state.Health = Math.Min(state.Health, derived.MaximumHealth);
        state.Magicka = Math.Min(state.Magicka, derived.MaximumMagicka);
        state.FatigueStored = Math.Min(state.FatigueStored, derived.MaximumFatigueStored);
    }

    private static void RequirePreparedArguments(
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 caster,
        ArenaSpellDefinitionV01 spell,
        ArenaPreparedCastV01 prepared)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (caster == null) throw new ArgumentNullException(nameof(caster));
        if (spell == null) throw new ArgumentNullException(nameof(spell));
        if (prepared == null) throw new ArgumentNullException(nameof(prepared));
    }

    private static ArenaCastResultV01 ApplySpell(
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 caster,
        ArenaSpellDefinitionV01 spell,
        ArenaGlobalRpgStateV01 recipient,
        ArenaPreparedCastV01 prepared,
        ArenaRpgRngV01 rng)
    {
        var result = new ArenaCastResultV01 { SpellId = spell.OriginalId, MagickaCost = prepared.MagickaCost };
        var slots = spell.Effects.Where(value => value != null && value.Active).ToList();
        if (slots.Any(value => !registry.Effects.Any(effect => effect.OriginalId == value.EffectId)))
        {
            result.Resolution = ArenaEffectResolutionV01.Failed;
            result.Telemetry = "MAGIC_EFFECT_DEFINITION_MISSING";
            return result;
        }

        bool reflected = false;
        if (!ReferenceEquals(recipient, caster))
        {
            // A recipient's defences are tried in turn: resistance, reflection, absorption.
            if (Rolls(recipient, SpellResistanceEffectId, rng))
            {
                result.Resolution = ArenaEffectResolutionV01.Resisted;
                result.Telemetry = "MAGIC_RESISTED";
                return result;
            }
            if (Rolls(recipient, ReflectionEffectId, rng))
            {
                recipient = caster;
                reflected = true;
                result.Telemetry = "MAGIC_REFLECTED;";
            }
            else if (Rolls(recipient, AbsorptionEffectId, rng))
            {
                recipient.Magicka = Math.Min(recipient.Derived?.MaximumMagicka ?? int.MaxValue, recipient.Magicka + prepared.IncomingSpellPointValue);
                result.Resolution = ArenaEffectResolutionV01.Absorbed;
                result.Telemetry = "MAGIC_ABSORBED";
                return result;
            }
        }

        int immune = 0;
        foreach (ArenaSpellEffectSlotV01 slot in slots)
        {
            int magnitude = RollMagnitude(slot, caster.StoredLevel, rng);
            int duration = slot.P5;
            switch (slot.EffectId)
            {
                case ConditionEffectId:
                    if (recipient.PermanentConditionImmunities.Contains(slot.Subtype))
                    {
                        immune++;
                        continue;
                    }
                    recipient.ActiveEffects.Add(new ArenaActiveSpellEffectV01
                    {
                        EffectId = slot.EffectId,
                        ElementId = slot.Subtype,
                        OriginalConditionId = slot.Subtype,
                        ResourceSubtype = slot.Subtype,
                        Magnitude = magnitude,
                        RemainingTicks = duration,
                        SourceKind = ArenaConditionIdentityV01.SourceKindFor(slot.Subtype)
                    });
                    break;
                case DamageEffectId:
                    int damage = magnitude;
                    var resistance = recipient.ActiveEffects.LastOrDefault(value => value.EffectId == ElementResistanceEffectId
                        && value.RemainingTicks > 0 && value.ResourceSubtype == (byte)spell.Element);
                    if (resistance != null)
                        damage -= damage * Math.Clamp(resistance.Magnitude, 0, 100) / 100;
                    int toHealth = ConsumeMagicalShield(recipient, Math.Max(0, damage));
                    int before = recipient.Health;
                    recipient.Health = Math.Max(0, recipient.Health - toHealth);
                    result.DirectHealthDelta += recipient.Health - before;
                    break;
                case LightEffectId when (spell.BehaviorFlagsLow & 0x80) != 0:
                    // A projectile light is launched into the world instead of following the caster.
                    result.WorldLightRadiusSourceUnits = (ushort)((magnitude << 8) + 512);
                    break;
                default:
                    if (duration <= 0) continue;
                    recipient.ActiveEffects.Add(new ArenaActiveSpellEffectV01
                    {
                        EffectId = slot.EffectId,
                        ElementId = (int)spell.Element,
                        ResourceSubtype = slot.Subtype,
                        Magnitude = magnitude,
                        RemainingTicks = duration,
                        SourceKind = slot.EffectId == LightEffectId ? "ORIGINAL_PLAYER_LIGHT"
                            : slot.EffectId == NonTargetEffectId
                                ? ((spell.BehaviorFlagsHigh & 1) != 0 ? ArenaVisibilityRuntimeV01.NonTargetRetainedOnHostileHit : ArenaVisibilityRuntimeV01.NonTargetBreaksOnHostileHit)
                                : "SPELL"
                    });
                    break;
            }
            result.EffectsApplied++;
        }

        result.Resolution = result.EffectsApplied == 0 && immune > 0
            ? ArenaEffectResolutionV01.RejectedImmune
            : reflected ? ArenaEffectResolutionV01.Reflected : ArenaEffectResolutionV01.Applied;
        result.Telemetry += result.Resolution == ArenaEffectResolutionV01.RejectedImmune
            ? "MAGIC_RECIPIENT_IMMUNE"
            : "MAGIC_EFFECTS_APPLIED:" + result.EffectsApplied;
        return result;
    }

    /// <summary>A running defence effect holds when a draw below 100 falls under its magnitude.</summary>
    private static bool Rolls(ArenaGlobalRpgStateV01 recipient, byte effectId, ArenaRpgRngV01 rng)
    {
        var defence = recipient.ActiveEffects.LastOrDefault(value => value.EffectId == effectId && value.RemainingTicks > 0);
        return defence != null && rng.NextBelow(100) < defence.Magnitude;
    }

    private static int RollMagnitude(ArenaSpellEffectSlotV01 slot, int casterLevel, ArenaRpgRngV01 rng)
    {
        int steps = slot.P4 > 0 ? Math.Max(0, casterLevel) / slot.P4 : 0;
        int minimum = slot.P0 + slot.P2 * steps;
        int maximum = Math.Max(minimum, slot.P1 + slot.P3 * steps);
        return minimum + rng.NextBelow(maximum - minimum + 1);
    }
}
