/*
 * Checks temple and Mages Guild quotes from a commerce runtime whose price-quarter functions all
 * return 4, the plain price. Registry supplies one class, a damage effect and a stored Fireball,
 * and Commerce wires the registry into the runtime. The temple test reads the quotes from level
 * and maximum health. The guild test serializes a custom spell to Base64 and compares its quote
 * with a catalogue spell's.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Service prices that follow the town service rules (ArenaTownServiceAuthorityV01),
/// quoted by the commerce runtime as the dev-room controller builds it, at the plain price
/// (4 quarters, a day without a holiday).
/// </summary>
public sealed class TempleAndGuildPriceTests
{
    /// <summary>
    /// Fireball has original id 3 and a stored point cost of 10, which QuoteMagesGuildSpell doubles
    /// to 20.
    /// </summary>
    private static ArenaGlobalRpgRegistryV01 Registry() => new()
    {
        Classes = { new ArenaClassDefinitionV01("MAGE", 0, "Mage", 0, true) },
        Effects = { new ArenaEffectDefinitionV01("DAMAGE", 4, "Damage", new[] { new ArenaSpellmakerSubtypeDefinitionV01 { OriginalId = 0, OriginalName = "Health", FormulaId = "1" } }) },
        Spells = { new ArenaSpellDefinitionV01 { OriginalId = 3, OriginalName = "Fireball", StoredPointCost = 10, Effects = { new ArenaSpellEffectSlotV01(0, 4, 0, 0, 5, 9, 0, 0, 0, 0) } } }
    };

    /// <summary>
    /// The eight price delegates are given in the runtime's parameter order. Only the guild one is
    /// a named method, so a guild quote asking for another kind throws instead of pricing.
    /// </summary>
    private static ArenaCommerceRuntimeV01 Commerce(ArenaGlobalRpgRegistryV01 registry) => new(
        new ArenaItemCatalogV01(), new ArenaDefinitionEquipmentPermissionAuthorityV01 { ClassId = "0", RaceId = "0" }, registry,
        _ => 4, _ => 4, _ => 4, _ => 4, GuildServiceQuarters, (_, _) => 4, (_, _) => 4, _ => 4);

    // The holiday calendar's guild service price takes only these two kinds and throws for any other.
    private static byte GuildServiceQuarters(uint worldMinutes, ArenaCommerceTransactionKindV01 kind) =>
        kind is ArenaCommerceTransactionKindV01.GuildBuySpell or ArenaCommerceTransactionKindV01.GuildIdentify
            ? (byte)4 : throw new ArgumentOutOfRangeException(nameof(kind));

    [Fact]
    public void TempleHealingAndCures_ArePricedByTheTempleServiceRules()
    {
        var commerce = Commerce(Registry());
        // Stored level 4 makes the multiplier level + 1 = 5, and 60 is the maximum health that
        // appears in the cure prices.
        var rpg = new ArenaGlobalRpgStateV01 { StoredLevel = 4, Health = 10, Derived = new ArenaGlobalRpgDerivedStatsV01 { MaximumHealth = 60 } };

        Assert.Equal(75U, commerce.QuoteTempleHealForTime(rpg, 0));              // 15 x (level + 1)
        Assert.Equal(310U, commerce.QuoteTempleCureForTime(rpg, 2, 0));          // 50 x 5 + 60
        Assert.Equal(620U, commerce.QuoteTempleCureForTime(rpg, 1 | 4, 0));      // (25 x 5 + 60) + (75 x 5 + 60)
    }

    [Fact]
    public void MagesGuildSpells_CostTwiceTheirStoredPoints()
    {
        var registry = Registry();
        var commerce = Commerce(registry);
        // The single damage slot with the values 3 and 4 gives a stored point cost of 7, which is
        // checked below.
        var spell = ArenaSpellmakerRuntimeV01.CreateCanonicalCustomSpell(registry, 0, new ArenaCustomSpellSpecificationV01
        {
            Name = "Ember",
            Target = ArenaSpellTargetV01.Touch,
            Effects = new List<ArenaSpellEffectSlotV01> { new(0, 4, 0, 0, 3, 4, 0, 0, 0, 0) }
        });
        // The guild quote takes the spell as a Base64 string of its serialized record, not the
        // object.
        string record = Convert.ToBase64String(ArenaSpellmakerRuntimeV01.SerializeCustomSpell(registry, spell));

        Assert.Equal(7, spell.StoredPointCost);
        // Twice the stored points: 2 x 7 = 14.
        Assert.Equal(14U, commerce.QuoteMagesGuildCustomSpell(new ArenaGlobalRpgStateV01(), record));
        Assert.Equal(20U, commerce.QuoteMagesGuildSpell(3, 0));
    }
}
