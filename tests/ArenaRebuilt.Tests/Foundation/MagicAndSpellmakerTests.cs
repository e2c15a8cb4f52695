/*
 * Custom spell creation and storage, spell casting and the starting dungeon's shift gate are
 * tested here, all on data the file builds itself. Registry supplies two classes (one able to
 * cast), two effects with a compatibility map, and the stock spells 3 and 7. Character supplies an
 * RPG state with chosen magicka and health and a fixed RNG state. A custom spell goes from a
 * specification to a canonical form to a byte record. It is stored as base64 in the state and
 * comes back through KnownSpells and ResolveKnownSpell. Casting is tested both as PrepareCast
 * followed by ResolvePreparedCast and as a single Cast call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// The custom spell record, casting (preparation, damage, immunity) and the starting dungeon's
/// shift gate, on a registry and world the tests build themselves.
/// </summary>
public sealed class MagicAndSpellmakerTests
{
    private static ArenaGlobalRpgRegistryV01 Registry()
    {
        // Every subtype shares the formula id "1", so the tests depend on subtype ids and names
        // rather than on distinct formulas.
        static ArenaSpellmakerSubtypeDefinitionV01 Subtype(byte id, string name) =>
            new() { OriginalId = id, OriginalName = name, FormulaId = "1" };
        // Effect 0 (Cause) carries subtype 2, Paralysis, which the immunity test blocks. Effect 4
        // (Damage) requires an element selector. The compatibility map pairs 0 and 4 in both
        // directions.
        return new ArenaGlobalRpgRegistryV01
        {
            Classes = { new ArenaClassDefinitionV01("MAGE", 0, "Mage", 0, true), new ArenaClassDefinitionV01("KNIGHT", 1, "Knight", 1, false) },
            Effects =
            {
                new ArenaEffectDefinitionV01("CONDITION", 0, "Cause", new[] { Subtype(0, "Disease"), Subtype(2, "Paralysis") }),
                new ArenaEffectDefinitionV01("DAMAGE", 4, "Damage", new[] { Subtype(0, "Health") }) { ElementSelectorRequired = true }
            },
            EffectCompatibility = { [0] = new HashSet<byte> { 4 }, [4] = new HashSet<byte> { 0 } },
            Spells =
            {
                new ArenaSpellDefinitionV01
                {
                    // Fireball, id 3, costs 10 points and its damage slot rolls from 5 to 9; the
                    // shield test relies on both numbers.
                    OriginalId = 3, OriginalName = "Fireball", StoredPointCost = 10, Target = ArenaSpellTargetV01.Target,
                    Effects = { new ArenaSpellEffectSlotV01(0, 4, 0, 0, 5, 9, 0, 0, 0, 0) }
                },
                new ArenaSpellDefinitionV01
                {
                    OriginalId = 7, OriginalName = "Hold", StoredPointCost = 4, Target = ArenaSpellTargetV01.Target,
                    Effects = { new ArenaSpellEffectSlotV01(0, 0, 2, 0, 1, 1, 0, 0, 0, 30) }
                }
            }
        };
    }

    /// <summary>
    /// The maximum health and magicka equal the starting values, and RngState is fixed at 12345 so
    /// every run starts from the same RNG state.
    /// </summary>
    private static ArenaGlobalRpgStateV01 Character(int magicka, int health = 50) => new()
    {
        Magicka = magicka,
        Health = health,
        RngState = 12345,
        Derived = new ArenaGlobalRpgDerivedStatsV01 { MaximumHealth = health, MaximumMagicka = magicka }
    };

    [Fact]
    public void CustomSpell_RoundTripsThroughItsRecordAndIsKnownAsId0x80()
    {
        var registry = Registry();
        // Class 0 is the Mage, which may cast. The name has surrounding spaces, and the slot is
        // numbered 2 with a minimum of 9 above its maximum of 3, so the canonical form can be
        // checked for trimming and normalisation.
        var canonical = ArenaSpellmakerRuntimeV01.CreateCanonicalCustomSpell(registry, 0, new ArenaCustomSpellSpecificationV01
        {
            Name = "  Ember  ",
            Target = ArenaSpellTargetV01.Touch,
            Element = ArenaSpellElementV01.Cold,
            Effects = { new ArenaSpellEffectSlotV01(2, 4, 0, 0, 9, 3, 1, 2, 1, 0) }
        });

        // The serialised record must have the fixed length SpellRecordSize.
        byte[] record = ArenaSpellmakerRuntimeV01.SerializeCustomSpell(registry, canonical);
        var state = Character(0);
        // The spellbook lists stock spell 3, and the custom record is kept as base64 text
        // alongside it.
        state.Spellbook.Add(3);
        state.CustomSpellRecordsBase64.Add(Convert.ToBase64String(record));
        var known = ArenaSpellmakerRuntimeV01.KnownSpells(registry, state);

        Assert.Equal(ArenaGlobalRpgAuthorityV01.SpellRecordSize, record.Length);
        // Stock spell 3 comes first and the custom spell is known under id 0x80.
        Assert.Equal(new byte[] { 3, 0x80 }, known.Select(spell => spell.OriginalId).ToArray());
        var custom = ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, state, 0x80);
        Assert.Equal("Ember", custom.OriginalName);
        Assert.Equal(ArenaSpellTargetV01.Touch, custom.Target);
        Assert.Equal(ArenaSpellElementV01.Cold, custom.Element);
        // The stored point cost survives the trip through the byte record unchanged.
        Assert.Equal(canonical.StoredPointCost, custom.StoredPointCost);
        // The slot is renumbered and the minimum above the maximum pulls the maximum up.
        Assert.Equal(new ArenaSpellEffectSlotV01(0, 4, 0, 0, 9, 9, 1, 2, 1, 0), custom.Effects.Single());
    }

    [Fact]
    public void CustomSpell_RulesRejectWhatCannotBeStored()
    {
        var registry = Registry();
        // A name made only of whitespace counts as missing, even though it is not empty.
        var unnamed = new ArenaCustomSpellSpecificationV01 { Name = " ", Effects = { ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, 0, 4) } };
        var named = new ArenaCustomSpellSpecificationV01 { Name = "Bolt", Effects = { ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, 0, 4) } };

        Assert.Equal("CUSTOM_SPELL_NAME_REQUIRED", Assert.Throws<InvalidDataException>(() => ArenaSpellmakerRuntimeV01.CreateCanonicalCustomSpell(registry, 0, unnamed)).Message);
        // Class 1 is the Knight, which is registered as unable to cast.
        Assert.Equal("CUSTOM_SPELL_CLASS_CANNOT_CAST", Assert.Throws<InvalidOperationException>(() => ArenaSpellmakerRuntimeV01.CreateCanonicalCustomSpell(registry, 1, named)).Message);
        Assert.Throws<InvalidDataException>(() => ArenaSpellmakerRuntimeV01.DeserializeCustomSpell(registry, new byte[84]));
        // Spell 3 exists in the registry but not in this state's spellbook, so resolving it as a
        // known spell throws.
        Assert.Throws<InvalidOperationException>(() => ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, Character(0), 3));
    }

    [Fact]
    public void Cast_DebitsMagickaOnlyWhenPreparedAndDamagesThroughTheShield()
    {
        var registry = Registry();
        var spell = registry.Spell(3);
        // The poor character's 9 magicka is one short of Fireball's cost of 10; the caster has 30.
        var poor = Character(9);
        var caster = Character(30);
        var target = Character(0, health: 40);
        target.MagicalShieldPoints = 3;

        // A rejected preparation leaves magicka at 9, while a prepared one takes 10 from 30 before
        // anything is resolved.
        var rejected = ArenaMagicRuntimeV01.PrepareCast(poor, spell, true);
        var prepared = ArenaMagicRuntimeV01.PrepareCast(caster, spell, true);
        // The prepared result is passed into resolution, and the caster ends on 20 magicka, so
        // resolution does not charge a second time.
        var result = ArenaMagicRuntimeV01.ResolvePreparedCast(registry, caster, spell, target, prepared);

        Assert.False(rejected.Prepared);
        Assert.Equal(ArenaEffectResolutionV01.RejectedNoMagicka, rejected.Resolution);
        Assert.Equal(9, poor.Magicka);
        Assert.Equal(20, caster.Magicka);
        Assert.Equal(ArenaEffectResolutionV01.Applied, result.Resolution);
        // A roll of 5 to 9 damage: the shield takes its 3 points first.
        Assert.Equal(0, target.MagicalShieldPoints);
        // DirectHealthDelta is negative for damage. Its negation is the 2 to 6 points that remain
        // after the shield, and health must fall from 40 by exactly that amount.
        Assert.InRange(-result.DirectHealthDelta, 2, 6);
        Assert.Equal(40 + result.DirectHealthDelta, target.Health);
    }

    [Fact]
    public void Cast_OfAConditionOnAnImmuneRecipientAppliesNothing()
    {
        var registry = Registry();
        var target = Character(0);
        // Condition 2 is Paralysis, the subtype that spell 7 (Hold) applies.
        target.PermanentConditionImmunities.Add(2);

        // Cast takes the spell by id, and the caster's 10 magicka covers Hold's cost of 4, so only
        // immunity can stop it.
        var result = ArenaMagicRuntimeV01.Cast(registry, Character(10), 7, target, true);

        Assert.Equal(ArenaEffectResolutionV01.RejectedImmune, result.Resolution);
        // Immunity rejects the cast as a whole, so no active effect is left on the target.
        Assert.Empty(target.ActiveEffects);
    }

    [Fact]
    public void ShiftGate_PicksTheHomelandSlotOnceAndCommitsOnce()
    {
        var gate = new ArenaStartingDungeonShiftGateStateV01();
        var rng = new ArenaRpgRngV01(777);
        // The first Preselect draws exactly once from the RNG. The second, given province 5, must
        // neither draw again nor replace province 3.
        ArenaStartingDungeonShiftGateRuntimeV01.Preselect(3, rng, gate);
        ulong draws = rng.ConsumptionCount;
        ArenaStartingDungeonShiftGateRuntimeV01.Preselect(5, rng, gate);
        // Thirty-two active locations in province 3 embed their slot number in both ids, so the
        // plan's ids can be checked against the slot the gate picked.
        var locations = new ArenaWorldLocationRegistryV02
        {
            Locations = Enumerable.Range(0, 32).Select(slot => new ArenaWorldLocationDefinitionV02
            {
                Active = true, ProvinceIndex = 3, SourceSlot = slot, LocationId = "LOC-" + slot, DestinationMapId = "MAP-" + slot
            }).ToList()
        };

        // The plan resolves only for the shift gate transition id; any other id throws, as the
        // last assertion shows.
        var plan = ArenaStartingDungeonShiftGateRuntimeV01.ResolvePlan(gate, locations, ArenaPlayableRuntimeAuthority.ShiftGateTransitionId);
        // Committing the same plan twice succeeds only the first time.
        var first = ArenaStartingDungeonShiftGateRuntimeV01.Commit(gate, plan, true);
        var second = ArenaStartingDungeonShiftGateRuntimeV01.Commit(gate, plan, true);

        Assert.Equal(1UL, draws);
        Assert.Equal(draws, rng.ConsumptionCount);
        Assert.Equal(3, gate.DestinationProvinceIndex);
        Assert.Equal("LOC-" + gate.DestinationSourceSlot, plan.DestinationLocationId);
        Assert.Equal("MAP-" + gate.DestinationSourceSlot, plan.DestinationMapId);
        Assert.Equal(ArenaPlayableRuntimeAuthority.ShiftGateDestinationAlgorithmId, plan.DestinationAlgorithmId);
        Assert.True(first.Committed);
        Assert.False(second.Committed);
        Assert.Throws<InvalidOperationException>(() => ArenaStartingDungeonShiftGateRuntimeV01.ResolvePlan(gate, locations, "OTHER"));
    }
}
