/*
 * Resolves what a successful creature hit does to the player's RPG state. A per-creature profile
 * picks disease, paralysis or nothing, then a chain of rolls and checks decides whether a
 * condition effect is added to the player's active effects. ArenaConditionIdentityV01 gives each
 * condition effect a canonical kind name, so checks recognise it whether it carries a SourceKind
 * string or only an effect and element id. Randomness comes from a generator rebuilt from the
 * state's stored RNG state and consumption count, and the advanced values are written back, so the
 * sequence of draws is part of the saved state. UpgradeLegacyDiseaseEffects fills in duration,
 * daily pulse and modifiers for disease entries that lack them, using the same roll helpers as new
 * diseases.
 */
namespace TesArenaRemake.Foundation.RpgSystems
{
    using System;
    using System.Linq;

    public static class ArenaConditionIdentityV01
    {
        /// <summary>
        /// Subtype bytes index this array, so subtype 0 is DISEASE and 2 is PARALYSIS. The order
        /// must stay fixed because ElementId values are read back as indexes into it.
        /// </summary>
        private static readonly string[] names = { "DISEASE", "POISON", "PARALYSIS", "CURSE" };

        /// <summary>
        /// Subtypes past the list, such as 4, fall back to the generic "SPELL" kind.
        /// </summary>
        public static string SourceKindFor(byte subtype) =>
            subtype < names.Length ? names[subtype] : "SPELL";

        /// <summary>
        /// Prefers the effect's SourceKind text, matched ignoring case and returned in the array's
        /// upper-case spelling, so "poison" yields "POISON". Only when no name matches does it
        /// treat an ApplyDisease effect's ElementId as a subtype index. It returns null when
        /// neither applies.
        /// </summary>
        public static string SourceKindOf(ArenaActiveSpellEffectV01 effect)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(effect.SourceKind, names[i], System.StringComparison.OrdinalIgnoreCase))
                {
                    return names[i];
                }
            }

            return effect.EffectId == (byte)ArenaSpellEffectKindV01.ApplyDisease
                && effect.ElementId < names.Length
                ? names[effect.ElementId]
                : null;
        }

        /// <summary>
        /// Compares canonical names ordinally and ignores RemainingTicks, so an expired entry still
        /// matches; IsActive adds the live-ticks test.
        /// </summary>
        public static bool Matches(ArenaActiveSpellEffectV01 effect, byte subtype) =>
            subtype < names.Length
            && string.Equals(
                SourceKindOf(effect),
                names[subtype],
                System.StringComparison.Ordinal);

        public static bool IsActive(ArenaActiveSpellEffectV01 effect, byte subtype) =>
            effect.RemainingTicks > 0 && Matches(effect, subtype);

        public static bool HasActive(ArenaGlobalRpgStateV01 state, byte subtype)
        {
            if (state == null)
            {
                throw new System.ArgumentNullException(nameof(state));
            }

            return state.ActiveEffects.Any(effect => IsActive(effect, subtype));
        }
    }

    /// <summary>
    /// Eligible is false only for creature types without a profile. ConditionRounds is filled only
    /// by the paralysis path, OriginalDiseaseId only by the disease-pick path, and ResultCode names
    /// the step that decided the outcome.
    /// </summary>
    public sealed record ArenaCreatureConditionExposureResultV01(
        ArenaCreatureConditionExposureKindV01 Kind,
        bool Eligible,
        bool Applied,
        byte? OriginalDiseaseId,
        int ConditionRounds,
        string ResultCode);

    public static class ArenaCreatureConditionRuntimeV01
    {
        /// <summary>
        /// ChanceThreshold is the highest first roll that still lets the hit carry a condition.
        /// DiseaseIds is the pool a disease exposure picks from and is empty for other kinds.
        /// </summary>
        private sealed record Profile(
            byte RuntimeActorType,
            int ChanceThreshold,
            ArenaCreatureConditionExposureKindV01 Kind,
            byte[] DiseaseIds);

        /// <summary>
        /// Looked up with SingleOrDefault, so each RuntimeActorType may appear only once; a
        /// duplicate would make every lookup for that type throw.
        /// </summary>
        private static readonly Profile[] Profiles =
        {
            new(0, 5, ArenaCreatureConditionExposureKindV01.Disease, new byte[]
            {
                11, 13, 14, 15, 16, 18, 19, 21
            }),
            new(2, 10, ArenaCreatureConditionExposureKindV01.Paralysis, Array.Empty<byte>()),
            new(8, 15, ArenaCreatureConditionExposureKindV01.Paralysis, Array.Empty<byte>()),
            new(9, 10, ArenaCreatureConditionExposureKindV01.Disease, new byte[]
            {
                11, 12, 13, 14, 15, 18, 19, 21, 23
            }),
            new(11, 10, ArenaCreatureConditionExposureKindV01.None, Array.Empty<byte>()),
            new(12, 10, ArenaCreatureConditionExposureKindV01.Disease, new byte[]
            {
                11, 12, 13, 14, 15, 16, 18, 19
            }),
            new(21, 5, ArenaCreatureConditionExposureKindV01.Disease, new byte[]{20, 22}),
        };

        /// <summary>
        /// Indexed by disease id minus 10, giving one row for each id from 10 to 26 (17 rows). Each
        /// row lists the modifier slots, 0 to 12, that receive a rolled penalty.
        /// </summary>
        private static readonly byte[][] DiseaseAffectedSlots =
        {
            new byte[] { 0, 5, 8 },
            new byte[] { 0, 2, 3, 4, 5, 6, 7, 8, 8, 10, 12 },
            new byte[] { 2, 5, 8 },
            new byte[] { 8 },
            new byte[] { 2, 3, 0 },
            new byte[] { 2, 6, 8 },
            new byte[] { 2, 3, 0 },
            new byte[] { 0, 4, 3 },
            new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 8, 10, 12 },
            new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 8, 10, 12 },
            new byte[] { 0, 5, 8 },
            new byte[] { 5, 6, 12 },
            new byte[] { 6, 2, 8 },
            new byte[] { 1, 5, 8 },
            new byte[] { 1, 2, 6 },
            new byte[] { 1, 10 },
            new byte[] { 1, 10 },
        };

        /// <summary>
        /// Slot s rolls between entry s and entry s+1, so neighbouring slots share a boundary, and
        /// the largest slot, 12, reads the last entry at index 13.
        /// </summary>
        private static readonly byte[] DiseaseRangeBoundaries =
        {
            2, 10, 5, 30, 5, 10, 1, 5,
            2, 10, 1, 5, 2, 10,
        };

        /// <summary>
        /// Runs the checks in a fixed order: profile, first chance, kind, permanent immunity,
        /// active poison resistance, poison save, then the condition itself. It returns at the
        /// first check that stops it. The order matters because each roll consumes the shared
        /// generator, so moving a check changes every later draw.
        /// </summary>
        public static ArenaCreatureConditionExposureResultV01
            ResolveSuccessfulImpact(byte runtimeActorType, ArenaGlobalRpgStateV01 player)
        {
            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }

            // Creature types without a profile return before the generator is built, so their RNG
            // state is left unchanged.
            Profile profile = Profiles.SingleOrDefault(value => value.RuntimeActorType == runtimeActorType);
            if (profile == null)
            {
                return Result(
                    ArenaCreatureConditionExposureKindV01.None,
                    false,
                    false,
                    null,
                    0,
                    "CREATURE_HAS_NO_CONDITION_VECTOR");
            }

            // Rebuilds the generator at the player's saved position. Every later return goes
            // through Commit, so the draws made so far are saved even when the hit fails.
            ArenaRpgRngV01 rng = new(player.RngState)
            {
                ConsumptionCount = player.RngConsumptionCount,
            };
            // Failure needs a roll strictly above the threshold, so a roll equal to it still
            // passes; with threshold 5, a roll of 5 continues and 6 stops.
            if (rng.NextBelow(100) > profile.ChanceThreshold)
            {
                return Commit(player, rng, Result(
                    profile.Kind,
                    true,
                    false,
                    null,
                    0,
                    "SOURCE_FIRST_CHANCE_FAILED"));
            }

            // Profiles of kind None still spend the chance roll above before reporting that
            // nothing applies.
            if (profile.Kind == ArenaCreatureConditionExposureKindV01.None)
            {
                return Commit(player, rng, Result(
                    profile.Kind,
                    true,
                    false,
                    null,
                    0,
                    "SOURCE_SELECTOR_HAS_NO_CONDITION"));
            }

            // Maps the kind onto the names index, with 0 for disease and 2 for paralysis. The
            // immunity set and the created effect are keyed the same way.
            byte subtype = profile.Kind == ArenaCreatureConditionExposureKindV01.Disease
                ? (byte)0
                : (byte)2;
            if (player.PermanentConditionImmunities.Contains(subtype))
            {
                return Commit(player, rng, Result(
                    profile.Kind,
                    true,
                    false,
                    null,
                    0,
                    "PERMANENT_CONDITION_IMMUNITY"));
            }

            // An active resistance to element 2 blocks disease and paralysis alike; this check
            // draws no random number.
            bool poisonResistance = player.ActiveEffects.Any(value =>
                value.RemainingTicks > 0
                && value.EffectId == (byte)ArenaSpellEffectKindV01.ElementResistance
                && value.ElementId == 2);
            if (poisonResistance)
            {
                return Commit(player, rng, Result(
                    profile.Kind,
                    true,
                    false,
                    null,
                    0,
                    "ACTIVE_POISON_RESISTANCE"));
            }

            // Entry 2 of ElementalFullDamageChance serves as the save threshold, and a shorter
            // array gives 0.
            int poisonSaveThreshold = player.ElementalFullDamageChance.Length > 2
                ? player.ElementalFullDamageChance[2]
                : 0;
            // The condition lands only when the roll is below the threshold, so a threshold of 40
            // lets rolls under 40 through.
            if (rng.NextBelow(100) >= poisonSaveThreshold)
            {
                return Commit(player, rng, Result(
                    profile.Kind,
                    true,
                    false,
                    null,
                    0,
                    "SOURCE_POISON_SAVE_PREVENTED"));
            }

            if (profile.Kind == ArenaCreatureConditionExposureKindV01.Paralysis)
            {
                // The round count is rolled before the duplicate check, so the generator advances
                // even when no effect is added.
                int rounds = rng.NextOriginalRangeExclusive(0, 7) + 1;
                // Because Matches ignores RemainingTicks, any existing paralysis entry, expired or
                // not, keeps a second one from being added.
                if (!player.ActiveEffects.Any(value => ArenaConditionIdentityV01.Matches(value, subtype)))
                {
                    // RemainingTicks and ConditionRoundsRemaining both start at the rolled round
                    // count.
                    player.ActiveEffects.Add(new ArenaActiveSpellEffectV01
                    {
                        EffectId = (byte)ArenaSpellEffectKindV01.ApplyDisease,
                        ElementId = subtype,
                        ResourceSubtype = subtype,
                        RemainingTicks = rounds,
                        ConditionRoundsRemaining = rounds,
                        SourceKind = ArenaConditionIdentityV01.SourceKindFor(subtype),
                    });
                }

                return Commit(player, rng, Result(
                    profile.Kind,
                    true,
                    true,
                    null,
                    rounds,
                    "SOURCE_PARALYSIS_APPLIED"));
            }

            // Spends one draw to pick an id from the profile's pool, and reports that id even when
            // TryApplyOriginalDisease adds nothing.
            byte diseaseId = profile.DiseaseIds[rng.NextBelow(profile.DiseaseIds.Length)];
            bool applied = TryApplyOriginalDisease(player, diseaseId, rng, out _);
            return Commit(player, rng, Result(
                profile.Kind,
                true,
                applied,
                diseaseId,
                0,
                applied ? "SOURCE_DISEASE_APPLIED" : "SOURCE_DISEASE_ALREADY_ACTIVE"));
        }

        /// <summary>
        /// Accepts only ids 10 to 26, the rows of DiseaseAffectedSlots. It returns false with a
        /// null effect for out-of-range ids or when the recipient already carries any disease
        /// entry, expired ones included. Otherwise it adds the new effect and hands it back through
        /// the out parameter.
        /// </summary>
        internal static bool TryApplyOriginalDisease(
            ArenaGlobalRpgStateV01 recipient,
            byte diseaseId,
            ArenaRpgRngV01 rng,
            out ArenaActiveSpellEffectV01 effect)
        {
            effect = null;
            if (diseaseId < 10 || diseaseId > 26)
            {
                return false;
            }

            // Rolled before the duplicate check, so a blocked disease with id 17, 22 or 26 still
            // advances the generator.
            int durationTicks = ResolveDiseaseDuration(diseaseId, rng);
            if (recipient.ActiveEffects.Any(value => ArenaConditionIdentityV01.Matches(value, 0)))
            {
                return false;
            }

            // Pulses every 1440 minutes, with the first pulse one minute away. The modifiers are
            // rolled after the duration, so their draws follow it in the sequence.
            effect = new ArenaActiveSpellEffectV01
            {
                EffectId = (byte)ArenaSpellEffectKindV01.ApplyDisease,
                ElementId = 0,
                ResourceSubtype = 0,
                RemainingTicks = durationTicks,
                PeriodicIntervalMinutes = 1440,
                MinutesUntilNextPulse = 1,
                OriginalConditionId = diseaseId,
                ConditionPeriodicModifiers = RollDiseaseModifiers(diseaseId, rng),
                SourceKind = ArenaConditionIdentityV01.SourceKindFor(0),
            };
            recipient.ActiveEffects.Add(effect);
            return true;
        }

        /// <summary>
        /// Picks disease entries with ids 10 to 26 that lack a pulse interval or a 13-entry
        /// modifier array, and rebuilds them as TryApplyOriginalDisease would. The duration is
        /// rolled afresh, replacing any ticks already elapsed, and the modifiers are re-rolled.
        /// </summary>
        public static void UpgradeLegacyDiseaseEffects(ArenaGlobalRpgStateV01 state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            ArenaActiveSpellEffectV01[] legacyDiseases =
                state.ActiveEffects
                    .Where(value =>
                        ArenaConditionIdentityV01.Matches(value, 0)
                        && value.OriginalConditionId is >= 10 and <= 26
                        && (value.PeriodicIntervalMinutes == 0
                            || value.ConditionPeriodicModifiers is not { Length: 13 }))
                    .ToArray();
            // With nothing to upgrade, the method returns before the generator is built, so the
            // saved RNG state stays untouched.
            if (legacyDiseases.Length == 0)
            {
                return;
            }

            ArenaRpgRngV01 rng = new(state.RngState)
            {
                ConsumptionCount = state.RngConsumptionCount,
            };
            // Effects are processed in list order, each drawing its duration and then its
            // modifiers, so the same saved state always yields the same upgrades.
            foreach (ArenaActiveSpellEffectV01 effect in legacyDiseases)
            {
                byte diseaseId = effect.OriginalConditionId.Value;
                effect.RemainingTicks = ResolveDiseaseDuration(diseaseId, rng);
                effect.PeriodicIntervalMinutes = 1440;
                effect.MinutesUntilNextPulse = 1;
                effect.ConditionPeriodicModifiers = RollDiseaseModifiers(diseaseId, rng);
            }

            state.RngState = rng.State;
            state.RngConsumptionCount = rng.ConsumptionCount;
        }

        /// <summary>
        /// Only ids 17, 22 and 26 get a finite length: a word from the 3-to-18 range times 1440
        /// minutes, so a word of 5 gives 7200. Every other id lasts int.MaxValue and makes no draw.
        /// </summary>
        private static int ResolveDiseaseDuration(byte diseaseId, ArenaRpgRngV01 rng) =>
            diseaseId switch
            {
                17 or 22 or 26 => checked(
                    NextOriginalWordRangeExclusive(rng, 3, 18) * 24 * 60),
                _ => int.MaxValue,
            };

        /// <summary>
        /// Returns 13 slots that are zero except for the disease's affected slots, which hold
        /// negated rolled magnitudes.
        /// </summary>
        private static int[] RollDiseaseModifiers(
            byte diseaseId,
            ArenaRpgRngV01 rng)
        {
            if (diseaseId < 10 || diseaseId > 26)
            {
                throw new ArgumentOutOfRangeException(nameof(diseaseId));
            }

            int[] modifiers = new int[13];
            byte[] affectedSlots = DiseaseAffectedSlots[diseaseId - 10];
            foreach (byte slot in affectedSlots)
            {
                // Slot 0 uses bounds 2 and 10, so the span is 8; a raw word of 13 gives 2 + 13 % 8
                // = 7, stored as -7.
                ushort magnitude = NextOriginalWordRangeExclusive(
                    rng,
                    DiseaseRangeBoundaries[slot],
                    DiseaseRangeBoundaries[slot + 1]);
                // Negates in 16 bits, then narrows slots 0 to 7 to sbyte, keeping only the low
                // byte, while slots 8 to 12 keep the 16-bit value.
                short signed = unchecked((short)(-magnitude));
                modifiers[slot] = slot < 8 ? unchecked((sbyte)signed) : signed;
            }

            return modifiers;
        }

        /// <summary>
        /// Adds the raw word modulo the span to minimumInclusive and truncates to 16 bits. With 3
        /// and 18 the span is 15, so a word of 20 gives 3 + 5 = 8.
        /// </summary>
        private static ushort NextOriginalWordRangeExclusive(
            ArenaRpgRngV01 rng,
            int minimumInclusive,
            int maximumExclusive)
        {
            // The span is computed in 16 bits, so a maximum below the minimum wraps to a large
            // span. An equal pair throws before the modulo.
            ushort span = unchecked((ushort)(maximumExclusive - minimumInclusive));
            if (span == 0)
            {
                throw new DivideByZeroException();
            }

            return unchecked((ushort)(
                minimumInclusive + rng.NextUInt16() % span));
        }

        /// <summary>
        /// Copies the generator's position back into the player so the next roll starts after the
        /// draws just made; the result passes through unchanged.
        /// </summary>
        private static ArenaCreatureConditionExposureResultV01 Commit(
            ArenaGlobalRpgStateV01 player,
            ArenaRpgRngV01 rng,
            ArenaCreatureConditionExposureResultV01 result)
        {
            player.RngState = rng.State;
            player.RngConsumptionCount = rng.ConsumptionCount;
            return result;
        }

        private static ArenaCreatureConditionExposureResultV01 Result(
            ArenaCreatureConditionExposureKindV01 kind,
            bool eligible,
            bool applied,
            byte? diseaseId,
            int rounds,
            string code) =>
            new(kind, eligible, applied, diseaseId, rounds, code);
    }
}
