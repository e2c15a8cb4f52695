using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// Rolls a container's or corpse's source loot once. Each of the four slots (gold, magic item,
/// mundane equipment, magic equipment) is rolled in that order against its percent chance with
/// the original generator (state * 7143469, draw = high 16 bits, seeded from the container's loot
/// seed; a zero seed becomes 1). A mundane-equipment hit picks uniformly among the catalogue's
/// weapons, armor and shields that the level allows and that carry no unresolved authority. The
/// other slots have no resolved generation rule here: a hit on them is recorded in FailClosedSlots
/// and produces nothing.
/// </summary>
public sealed class ArenaSourceEquipmentLootCompilerV01
{
    private readonly ArenaItemCatalogV01 catalog;

    public ArenaSourceEquipmentLootCompilerV01(ArenaItemCatalogV01 catalog)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <summary>
    /// A potion's effect id is its original item id: the potion list is indexed by effect.
    /// </summary>
    public static int OriginalPotionEffectId(int originalItemId)
    {
        if (originalItemId < 0) throw new ArgumentOutOfRangeException(nameof(originalItemId));
        return originalItemId;
    }

    public ArenaLootGenerationResultV01 Generate(ArenaContainerInstanceV01 container, ArenaSourceLootZoneV01 zone, int playerLevel, int difficultyIndex)
    {
        if (zone == null) throw new ArgumentNullException(nameof(zone));
        return Roll(container, playerLevel, zone.GoldChancePercent, zone.MagicItemChancePercent, zone.MundaneEquipmentChancePercent, zone.MagicEquipmentChancePercent);
    }

    /// <summary>
    /// A profile outside the standard path marks the corpse generated without rolling.
    /// </summary>
    public ArenaLootGenerationResultV01 GenerateCreature(ArenaContainerInstanceV01 corpse, ArenaCreatureLootProfileV01 profile)
    {
        if (profile == null) throw new ArgumentNullException(nameof(profile));
        if (!profile.StandardPathApplicable)
        {
            if (corpse == null) throw new ArgumentNullException(nameof(corpse));
            var skipped = new ArenaLootGenerationResultV01 { FinalRngState = Seed(corpse.LootSeed) };
            if (!corpse.LootGenerated)
            {
                corpse.LootGenerated = true;
                corpse.Looted = corpse.Contents.Count == 0;
            }

            return skipped;
        }

        return Roll(corpse, profile.RuntimeLevel, profile.GoldPercent, profile.MagicItemPercent, profile.NonMagicEquipmentPercent, profile.MagicEquipmentPercent);
    }

    private ArenaLootGenerationResultV01 Roll(ArenaContainerInstanceV01 container, int level, int goldPercent, int magicItemPercent, int mundanePercent, int magicEquipmentPercent)
    {
        if (container == null) throw new ArgumentNullException(nameof(container));
        var result = new ArenaLootGenerationResultV01();
        uint state = Seed(container.LootSeed);
        // Loot is rolled once per container; a second call consumes nothing and adds nothing.
        if (container.LootGenerated)
        {
            result.FinalRngState = state;
            return result;
        }

        ulong draws = 0;
        int NextBelow(int exclusive)
        {
            state = unchecked(state * 7143469u);
            draws++;
            return (ushort)(state >> 16) % exclusive;
        }

        var slots = new (string Slot, int Percent)[]
        {
            ("GOLD", goldPercent),
            ("MAGIC_ITEM", magicItemPercent),
            ("MUNDANE_EQUIPMENT", mundanePercent),
            ("MAGIC_EQUIPMENT", magicEquipmentPercent),
        };
        foreach (var (slot, percent) in slots)
        {
            if (NextBelow(100) >= percent) continue;
            if (slot != "MUNDANE_EQUIPMENT")
            {
                result.FailClosedSlots.Add(slot);
                continue;
            }

            var candidates = catalog.Definitions
                .Where(value => value.Family is ArenaItemFamilyV01.Weapon or ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Shield
                    && (value.MinimumGenerationLevel ?? 0) <= level
                    && value.UnresolvedAuthority.Count == 0)
                .OrderBy(value => value.ItemDefinitionId, StringComparer.Ordinal)
                .ToArray();
            if (candidates.Length == 0)
            {
                result.FailClosedSlots.Add(slot);
                continue;
            }

            var definition = candidates[NextBelow(candidates.Length)];
            var item = new ArenaItemInstanceV01
            {
                ItemInstanceId = $"{container.StableInstanceId}:loot:{result.Generated.Count}",
                ItemDefinitionId = definition.ItemDefinitionId,
                Quantity = 1,
                CurrentCondition = definition.ConditionMaximum,
                MaximumCondition = definition.ConditionMaximum,
            };
            result.Generated.Add(item);
            container.Contents.Add(item);
        }

        container.LootGenerated = true;
        container.Looted = container.Contents.Count == 0;
        result.FinalRngState = state;
        result.RngConsumptionCount = draws;
        return result;
    }

    private static uint Seed(ulong lootSeed)
    {
        uint seed = unchecked((uint)lootSeed);
        return seed == 0 ? 1u : seed;
    }
}
