/*
 * Loot generation is tested here by building a small item catalog and loot table registry with the
 * static helpers, calling a compiler on a container, then checking the returned items and the
 * container's flags. Catalog supplies two item definitions. Tables and Table wrap table lists.
 * Chest builds a container that holds only an id, a table id and a seed. The first four tests
 * cover ArenaLootCompilerV01: one-time rolls, seed determinism, condition scaling and the
 * authority gates. The last two cover the five source loot zones and the world compiler that reads
 * them.
 */
using TesArenaRemake.Foundation.ItemRuntime;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Loot generation: weighted table rolls from a container's seed, once per container, with the
/// authority gates, and the source loot zones behind the world loot compiler.
/// </summary>
public sealed class LootGenerationTests
{
    /// <summary>
    /// The dagger's ConditionMaximum of 200 is the base the condition test scales against. The
    /// arrow is the stackable entry the quantity checks use.
    /// </summary>
    static ArenaItemCatalogV01 Catalog() => new()
    {
        Definitions =
        {
            new ArenaItemDefinitionV01 { ItemDefinitionId = "ITEM-DAGGER", Family = ArenaItemFamilyV01.Weapon, EquipmentSlot = ArenaEquipmentSlotV01.WeaponHand, ConditionMaximum = 200 },
            new ArenaItemDefinitionV01 { ItemDefinitionId = "ITEM-ARROW", Family = ArenaItemFamilyV01.Ammunition, Stackable = true, MaximumQuantity = 99 },
        },
    };

    static ArenaLootTableRegistryV01 Tables(params ArenaLootTableV01[] tables)
    {
        var registry = new ArenaLootTableRegistryV01();
        registry.Tables.AddRange(tables);
        return registry;
    }

    /// <summary>
    /// The roll count bounds are stored as given, so a table can be built with a minimum above its
    /// maximum, as the BROKEN table in the gates test is.
    /// </summary>
    static ArenaLootTableV01 Table(string id, ArenaLootAuthorityStatusV01 status, int minimumRolls, int maximumRolls, params ArenaLootTableEntryV01[] entries)
    {
        var table = new ArenaLootTableV01 { LootTableId = id, AuthorityStatus = status, RollCountMinimum = minimumRolls, RollCountMaximum = maximumRolls };
        table.Entries.AddRange(entries);
        return table;
    }

    /// <summary>
    /// The id defaults to chest-1, which the first test expects as the prefix of every generated
    /// item instance id.
    /// </summary>
    static ArenaContainerInstanceV01 Chest(string tableId, ulong seed, string id = "chest-1") => new() { StableInstanceId = id, LootTableId = tableId, LootSeed = seed };

    [Fact]
    public void Generate_RollsOnceAndNeverRerolls()
    {
        // One entry of weight 1 with a fixed quantity of 3, and a roll count fixed at 2, make the
        // output exact: two arrow stacks of three.
        var compiler = new ArenaLootCompilerV01(Catalog(), Tables(Table("T", ArenaLootAuthorityStatusV01.Accepted, 2, 2,
            new ArenaLootTableEntryV01 { ItemDefinitionId = "ITEM-ARROW", Weight = 1, MinimumQuantity = 3, MaximumQuantity = 3 })));
        var chest = Chest("T", 12345);

        // The first result is copied into a list before the second call, so the comparison at the
        // end uses what the first call produced.
        var first = compiler.Generate(chest).ToList();
        var second = compiler.Generate(chest);

        Assert.Equal(2, first.Count);
        // Instance ids are the container id, then ":loot:", then the roll index counting from
        // zero.
        Assert.Equal(new[] { "chest-1:loot:0", "chest-1:loot:1" }, first.Select(item => item.ItemInstanceId));
        Assert.All(first, item => Assert.Equal(3, item.Quantity));
        Assert.True(chest.LootGenerated);
        // Generating marks the container as generated but not as looted; only the fixed-only table
        // in the gates test sets Looted.
        Assert.False(chest.Looted);
        // The second call must hand back the same items, which shows the container's first roll is
        // reused rather than rolled again.
        Assert.Equal(first, second);
    }

    [Fact]
    public void Generate_IsDeterministicForASeedAndNeverPicksAZeroWeightEntry()
    {
        // The roll count varies from 1 to 5 and the zero-weight dagger must never be picked, so
        // the test checks ranges and agreement rather than exact values.
        var tables = Tables(Table("T", ArenaLootAuthorityStatusV01.Accepted, 1, 5,
            new ArenaLootTableEntryV01 { ItemDefinitionId = "ITEM-DAGGER", Weight = 0 },
            new ArenaLootTableEntryV01 { ItemDefinitionId = "ITEM-ARROW", Weight = 4, MinimumQuantity = 1, MaximumQuantity = 10 }));

        // Two separate compilers on two separate containers with the same seed of 777 must agree,
        // so the result depends only on the table and the seed.
        var a = new ArenaLootCompilerV01(Catalog(), tables).Generate(Chest("T", 777)).Select(item => (item.ItemDefinitionId, item.Quantity)).ToList();
        var b = new ArenaLootCompilerV01(Catalog(), tables).Generate(Chest("T", 777)).Select(item => (item.ItemDefinitionId, item.Quantity)).ToList();

        Assert.Equal(a, b);
        Assert.InRange(a.Count, 1, 5);
        Assert.All(a, value => Assert.Equal("ITEM-ARROW", value.ItemDefinitionId));
        Assert.All(a, value => Assert.InRange(value.Quantity, 1, 10));
    }

    [Fact]
    public void Generate_SetsConditionAsAPercentOfTheItemMaximum()
    {
        // The condition range is pinned at 40 to 40 percent so the result is exact.
        var compiler = new ArenaLootCompilerV01(Catalog(), Tables(Table("T", ArenaLootAuthorityStatusV01.Accepted, 1, 1,
            new ArenaLootTableEntryV01 { ItemDefinitionId = "ITEM-DAGGER", Weight = 1, ConditionPercentMinimum = 40, ConditionPercentMaximum = 40 })));

        var item = Assert.Single(compiler.Generate(Chest("T", 5)));

        // 40 percent of the dagger's maximum of 200 gives 80.
        Assert.Equal(80, item.CurrentCondition);
        Assert.Equal(200, item.MaximumCondition);
    }

    [Fact]
    public void AuthorityGates_FailClosedOrKeepFixedContents()
    {
        // Three gated tables: one unresolved; one fixed-only with no entries and zero rolls; and
        // one accepted table whose minimum of 3 rolls exceeds its maximum of 1.
        var compiler = new ArenaLootCompilerV01(Catalog(), Tables(
            Table("UNRESOLVED", ArenaLootAuthorityStatusV01.UnresolvedFailClosed, 1, 1, new ArenaLootTableEntryV01 { ItemDefinitionId = "ITEM-ARROW", Weight = 1 }),
            Table("FIXED", ArenaLootAuthorityStatusV01.FixedOnly, 0, 0),
            Table("BROKEN", ArenaLootAuthorityStatusV01.Accepted, 3, 1, new ArenaLootTableEntryV01 { ItemDefinitionId = "ITEM-ARROW", Weight = 1 })));
        var unresolved = Chest("UNRESOLVED", 1);
        var fixedChest = Chest("FIXED", 1);
        var broken = Chest("BROKEN", 1);

        // The unresolved gate throws before the container is marked, so LootGenerated stays false.
        Assert.Equal("LOOT_AUTHORITY_UNRESOLVED_FAIL_CLOSED", Assert.Throws<InvalidOperationException>(() => compiler.Generate(unresolved)).Message);
        Assert.False(unresolved.LootGenerated);
        // The fixed-only table yields no items, yet it still marks the container as both generated
        // and looted.
        Assert.Empty(compiler.Generate(fixedChest));
        Assert.True(fixedChest.LootGenerated);
        Assert.True(fixedChest.Looted);
        Assert.Equal("LOOT_TABLE_INVALID", Assert.Throws<InvalidOperationException>(() => compiler.Generate(broken)).Message);
        // A table id that is not in the registry also throws.
        Assert.Throws<InvalidOperationException>(() => compiler.Generate(Chest("MISSING", 1)));
    }

    [Fact]
    public void SourceLootZones_AreFiveWithTheSourceChances()
    {
        // Validate runs on the static zone authority before any lookup, and the test expects it
        // not to throw.
        ArenaSourceLootAuthorityV02.Validate();
        var dungeon = ArenaSourceLootAuthorityV02.RequireZone(ArenaSourceLootAuthorityV02.DungeonTableId);

        Assert.Equal(5, ArenaSourceLootAuthorityV02.AllZones.Count);
        // The dungeon zone's four chances, in percent: gold, magic item, mundane equipment and
        // magic equipment.
        Assert.Equal((100, 60, 50, 25), (dungeon.GoldChancePercent, dungeon.MagicItemChancePercent, dungeon.MundaneEquipmentChancePercent, dungeon.MagicEquipmentChancePercent));
        Assert.True(dungeon.UsesFavorableConditionPercentages);
        // An id outside the authority's five zones makes RequireZone throw with this message.
        Assert.Equal("SOURCE_LOOT_ZONE_NOT_FOUND", Assert.Throws<InvalidOperationException>(() => ArenaSourceLootAuthorityV02.RequireZone("arena-loot-zone-3-dungeon-v01")).Message);
    }

    [Fact]
    public void WorldLootCompiler_RollsAContainerOnceThroughItsZone()
    {
        // The world compiler takes only the catalog and reads its tables from the source zones, so
        // the chest uses the dungeon zone id as its table id.
        var compiler = new ArenaWorldLootCompilerV02(Catalog());
        var chest = Chest(ArenaSourceLootAuthorityV02.DungeonTableId, 99);

        var first = compiler.GenerateContainer(chest, 1);
        // The content count is taken between the two calls, so the test can show that the second
        // call adds nothing.
        int contents = chest.Contents.Count;
        var second = compiler.GenerateContainer(chest, 1);

        Assert.True(chest.LootGenerated);
        Assert.Equal(first.Generated.Count, contents);
        // The repeat call reports no newly generated items. In the base compiler test, by
        // contrast, the second Generate returns the same items again.
        Assert.Empty(second.Generated);
        Assert.Equal(contents, chest.Contents.Count);
        Assert.Throws<InvalidOperationException>(() => compiler.GenerateContainer(Chest("NO-SUCH-ZONE", 1), 1));
    }
}
