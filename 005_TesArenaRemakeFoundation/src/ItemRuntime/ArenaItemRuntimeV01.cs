/*
 * Turns container loot tables into concrete item instances, and serializes, loads and checks the
 * item runtime state. ArenaWorldLootCompilerV02 validates a loot authority when it is constructed
 * and hands container and creature generation to a source equipment compiler. ArenaLootCompilerV01
 * rolls weighted table entries with a seeded generator, so the same seed, table and catalog give
 * the same contents. Generation marks a container as generated, and later calls return its
 * existing contents. ArenaItemPersistenceV01 checks the state's shape on save and load, and
 * Validate adds per-item and equipment-slot checks against a catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.ItemRuntime;

// v0.3.24 compiles the already-proved container operation path. Retail item and
// loot tables are production data, not code constants supplied by this review.
// A loaded table is used only after its digest, schema and resolved item
// references are validated. Any object without that authority remains fail-closed
// in production by ArenaLootCompilerV01.


// ============================================================================
// v0.3.25 Source-backed world-loot compiler
//
// The generic v0.3.24 compiler remains a fail-closed schema validator. This
// v0.3.25 lane deliberately does not reuse generic CHANCE_INDEX_DENSE semantics.
// ============================================================================

public sealed class ArenaWorldLootCompilerV02
{
    public const string CompilerId = "ARENA_LOOT_COMPILER_V02";
    private readonly ArenaSourceEquipmentLootCompilerV01 sourceCompiler;
    public ArenaWorldLootCompilerV02(ArenaItemCatalogV01 catalog)
    {
        // Authority validation runs before the source compiler is created, so it is checked once
        // per compiler instance.
        ArenaSourceLootAuthorityV02.Validate();
        sourceCompiler = new ArenaSourceEquipmentLootCompilerV01(catalog);
    }
    public ArenaLootGenerationResultV01 GenerateContainer(ArenaContainerInstanceV01 container, int playerLevel, int difficultyIndex = 1)
    {
        // The container's LootTableId is resolved to a zone through the authority before
        // generation; playerLevel and difficultyIndex pass through unchanged, with difficulty
        // defaulting to 1.
        return sourceCompiler.Generate(container, ArenaSourceLootAuthorityV02.RequireZone(container.LootTableId), playerLevel, difficultyIndex);
    }
    public ArenaLootGenerationResultV01 GenerateCreature(ArenaContainerInstanceV01 corpse, ArenaCreatureLootProfileV01 profile)
    {
        return sourceCompiler.GenerateCreature(corpse, profile);
    }
}

public sealed class ArenaLootCompilerV01
{
    private readonly ArenaItemCatalogV01 catalog;
    private readonly ArenaLootTableRegistryV01 tables;
    public ArenaLootCompilerV01(ArenaItemCatalogV01 catalog, ArenaLootTableRegistryV01 tables)
    { this.catalog = catalog; this.tables = tables; }

    public IReadOnlyList<ArenaItemInstanceV01> Generate(ArenaContainerInstanceV01 container)
    {
        // The LootGenerated flag makes generation idempotent: a second call returns the same list
        // and rolls nothing new.
        if (container.LootGenerated)
            return container.Contents;
        var table = tables.Require(container.LootTableId);
        // An unresolved table throws before the container is touched, so its flags stay unset.
        if (table.AuthorityStatus == ArenaLootAuthorityStatusV01.UnresolvedFailClosed)
            throw new InvalidOperationException("LOOT_AUTHORITY_UNRESOLVED_FAIL_CLOSED");

        // FixedOnly tables intentionally generate no item. This preserves a
        // ZERO_WEIGHT_NO_ITEM source sentinel instead of selecting an item.
        if (table.AuthorityStatus == ArenaLootAuthorityStatusV01.FixedOnly)
        {
            container.LootGenerated = true;
            // Looted is true here only when the container held no contents before generation.
            container.Looted = container.Contents.Count == 0;
            return container.Contents;
        }
        // Entry weights are not checked here; a zero total weight makes rng.Next throw
        // RNG_RANGE_INVALID.
        if (table.Entries.Count == 0 || table.RollCountMinimum < 0 || table.RollCountMaximum < table.RollCountMinimum)
            throw new InvalidOperationException("LOOT_TABLE_INVALID");
        var rng = new ArenaLootRngV01(container.LootSeed);
        // The range is inclusive. For example, minimum 1 and maximum 3 call Next(3), which gives 0
        // to 2, so 1 to 3 rolls.
        int rollCount = table.RollCountMinimum + rng.Next(table.RollCountMaximum - table.RollCountMinimum + 1);
        int totalWeight = table.Entries.Sum(x => x.Weight);
        for (int roll = 0; roll < rollCount; roll++)
        {
            // Weighted pick: with weights 5, 3 and 2 (total 10), a pick of 6 skips the first entry
            // (6 >= 5, leaving 1) and lands on the second (1 < 3).
            int pick = rng.Next(totalWeight);
            ArenaLootEntryV01 chosen = table.Entries[0];
            foreach (var e in table.Entries)
            {
                if (pick < e.Weight) { chosen = e; break; }
                pick -= e.Weight;
            }
            var def = catalog.Require(chosen.ItemDefinitionId);
            // Quantity is inclusive in the same way; a maximum below the minimum gives Next a
            // bound of zero or less, which throws.
            int qty = chosen.MinimumQuantity + rng.Next(chosen.MaximumQuantity - chosen.MinimumQuantity + 1);
            int? condition = null;
            if (def.ConditionMaximum.HasValue && def.ConditionMaximum.Value > 0
                && chosen.ConditionPercentMinimum.HasValue && chosen.ConditionPercentMaximum.HasValue)
            {
                int percent = chosen.ConditionPercentMinimum.Value
                    + rng.Next(chosen.ConditionPercentMaximum.Value - chosen.ConditionPercentMinimum.Value + 1);
                // Integer division truncates, and Math.Max keeps at least 1. For example, maximum
                // 200 at 37 percent gives 74, while maximum 2 at 10 percent gives 0 and is raised
                // to 1.
                condition = Math.Max(1, def.ConditionMaximum.Value * percent / 100);
            }
            // Instance ids include the roll index, so they are unique within one generation; new
            // items are appended after any existing contents.
            container.Contents.Add(new ArenaItemInstanceV01
            {
                ItemInstanceId = $"{container.StableInstanceId}:loot:{roll}",
                ItemDefinitionId = def.ItemDefinitionId,
                Quantity = qty,
                CurrentCondition = condition,
                MaximumCondition = def.ConditionMaximum
            });
        }
        container.LootGenerated = true;
        container.Looted = container.Contents.Count == 0;
        return container.Contents;
    }

    private sealed class ArenaLootRngV01
    {
        private ulong state;
        /// <summary>
        /// A zero seed is replaced with 1 because a multiplicative step would keep a zero state at
        /// zero forever.
        /// </summary>
        public ArenaLootRngV01(ulong seed) => state = seed == 0 ? 1 : seed;
        public int Next(int exclusive)
        {
            if (exclusive <= 0) throw new InvalidOperationException("RNG_RANGE_INVALID");
            // Small deterministic multiplicative generator for simulator parity.
            state = unchecked(state * 7143469UL);
            // Bits 16 to 31 of the state give a value from 0 to 65535, and the modulo maps it into
            // 0 up to exclusive minus 1.
            return (ushort)(state >> 16) % exclusive;
        }
    }
}

// ============================================================================
// Strict save path. State is loaded into a staging copy by the caller and is
// revalidated against its original catalog before it is made authoritative.
// Unknown/future fields remain rejected; fixed-capacity inventory cannot overflow.
// ============================================================================

public static class ArenaItemPersistenceV01
{
    /// <summary>
    /// Property names are camelCase and output is indented; the static constructor adds string enum
    /// conversion to these shared options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    static ArenaItemPersistenceV01()
    {
        Options.Converters.Add(new JsonStringEnumConverter());
    }
    public static string Save(ArenaItemRuntimeStateV01 state, bool production)
    {
        // Shape validation runs first, so invalid state throws instead of being written.
        ValidateShape(state, production);
        return JsonSerializer.Serialize(state, Options);
    }
    public static ArenaItemRuntimeStateV01 Load(string json)
    {
        // Text that deserializes to null, such as the JSON literal null, is rejected as an empty
        // save.
        var result = JsonSerializer.Deserialize<ArenaItemRuntimeStateV01>(json, Options)
            ?? throw new InvalidOperationException("EMPTY_ITEM_SAVE");
        // Load always checks with production false, so ReviewOnly items pass here and are rejected
        // only by a later production Save or Validate.
        ValidateShape(result, false);
        return result;
    }
    public static void Validate(ArenaItemRuntimeStateV01 state, ArenaItemCatalogV01 catalog, bool production)
    {
        // The catalog is validated before any item definition is looked up in it.
        catalog.Validate();
        ValidateShape(state, production);
        foreach (var item in AllItems(state))
        {
            var def = catalog.Require(item.ItemDefinitionId);
            // Quantity must be between 1 and the definition's maximum, and a non-stackable item
            // must have exactly 1.
            if (item.Quantity < 1 || item.Quantity > def.MaximumQuantity || (!def.Stackable && item.Quantity != 1))
                throw new InvalidOperationException("ITEM_QUANTITY_INVALID");
            // v0.3.28/v0.3.29 distinguish a measured/default charge value of zero from an unknown
            // charge pool. Original Gost Shops ID 141 is a truly open-ended 100% REST25 artifact:
            // its source template has both charge fields at zero and no 0x01 capacity flag. Those
            // two values are deliberately "unknown", not "zero".
            bool openEndedUnknownArtifactCondition =
                item.CurrentCondition.HasValue
                && item.MaximumCondition is null
                && def.Family == ArenaItemFamilyV01.Artifact
                && def.OriginalItemId == 141
                && def.CurrentConditionRule == "ARTIFACT_RUNTIME"
                && item.ArtifactId == "0x8D"
                && item.CurrentCondition >= 0
                && item.CurrentCondition <= 10_000;
            // A condition needs a maximum and must lie between 0 and that maximum, except for the
            // single artifact case matched above, which allows 0 to 10000 with no maximum.
            if (item.CurrentCondition.HasValue && !openEndedUnknownArtifactCondition
                && (item.MaximumCondition is null || item.CurrentCondition < 0 || item.CurrentCondition > item.MaximumCondition))
                throw new InvalidOperationException("ITEM_CONDITION_INVALID");
            // Charges follow the same rule: a current value needs a maximum and must lie between 0
            // and it.
            if (item.CurrentCharges.HasValue && (item.MaximumCharges is null || item.CurrentCharges < 0 || item.CurrentCharges > item.MaximumCharges))
                throw new InvalidOperationException("ITEM_CHARGES_INVALID");
        }
        foreach (var equipped in state.Equipment.EquippedInstanceBySlot)
        {
            var instanceId = equipped.Value;
            // An equipped instance must be in the inventory itself, not in world items or
            // containers; ids are already unique from the shape check.
            var item = state.Inventory.Items.SingleOrDefault(x => x.ItemInstanceId == instanceId) ?? throw new InvalidOperationException("EQUIPPED_ITEM_NOT_IN_INVENTORY");
            var def = catalog.Require(item.ItemDefinitionId);
            // The definition's slot must equal the slot it is equipped in.
            if (def.EquipmentSlot != equipped.Key) throw new InvalidOperationException("EQUIPMENT_SLOT_INVALID");
        }
    }
    private static void ValidateShape(ArenaItemRuntimeStateV01 state, bool production)
    {
        if (state.SchemaId != "ARENA_INVENTORY_PERSISTENCE_V01") throw new InvalidOperationException("ITEM_SCHEMA_MISMATCH");
        // Capacity must be exactly 40, and the item count cannot exceed it.
        if (state.Inventory.Capacity != 40 || state.Inventory.Items.Count > state.Inventory.Capacity)
            throw new InvalidOperationException("INVENTORY_CAPACITY_INVALID");
        var items = AllItems(state).ToArray();
        // Instance ids must be non-blank and unique, using ordinal comparison, across inventory,
        // uncollected non-key world items and container contents.
        if (items.Any(x => string.IsNullOrWhiteSpace(x.ItemInstanceId)) || items.Select(x => x.ItemInstanceId).Distinct(StringComparer.Ordinal).Count() != items.Length)
            throw new InvalidOperationException("ITEM_INSTANCE_IDS_INVALID");
        // World items and containers share one id space, so a world item cannot reuse a
        // container's id.
        var worldIds = state.WorldItems.Select(x => x.StableInstanceId).Concat(state.Containers.Select(x => x.StableInstanceId)).ToArray();
        if (worldIds.Any(string.IsNullOrWhiteSpace) || worldIds.Distinct(StringComparer.Ordinal).Count() != worldIds.Length)
            throw new InvalidOperationException("WORLD_INSTANCE_IDS_INVALID");
        // A door key record needs a valid key id, and its embedded item must have blank definition
        // and instance ids.
        if (state.WorldItems.Any(x => x.DoorKeyId.HasValue
              && (!TesArenaRemake.Foundation.PlayableRuntime.ArenaDoorKeyRuntimeV01.IsValidKeyId(x.DoorKeyId.Value)
                  || (!string.IsNullOrWhiteSpace(x.Item.ItemDefinitionId) || !string.IsNullOrWhiteSpace(x.Item.ItemInstanceId)))))
            throw new InvalidOperationException("WORLD_DOOR_KEY_RECORD_INVALID");
        // ReviewOnly items are rejected only when production is true.
        if (production && items.Any(x => x.ReviewOnly)) throw new InvalidOperationException("REVIEW_ONLY_ITEM_IN_PRODUCTION");
    }
    private static IEnumerable<ArenaItemInstanceV01> AllItems(ArenaItemRuntimeStateV01 s)
        => s.Inventory.Items.Concat(s.WorldItems.Where(x => !x.Collected && !x.DoorKeyId.HasValue).Select(x => x.Item)).Concat(s.Containers.SelectMany(x => x.Contents));
}
