/*
 * Saves and loads the item runtime state as camel-cased, indented JSON with enums written by name,
 * and checks it in two tiers. ValidateShape runs on every Save and Load and checks structure only:
 * schema id, inventory capacity, unique instance ids, world and container ids, and door key
 * records. Validate adds the catalog-dependent checks on quantity, condition, charges and
 * equipment slots, so a caller holding a catalog must call it separately after Load. Load always
 * passes production as false, so review-only items are rejected only by Save or Validate with
 * production set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.ItemRuntime
{
    public static class ArenaItemPersistenceV01
    {
        /// <summary>
        /// Save and Load share these options, so property names and enum spellings written by one
        /// are what the other expects.
        /// </summary>
        private static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true,Converters={new JsonStringEnumConverter()}};
        public static string Save(ArenaItemRuntimeStateV01 state,bool production){ValidateShape(state,production);return JsonSerializer.Serialize(state,Options);}
        public static ArenaItemRuntimeStateV01 Load(string json)
        {
            // A JSON null literal deserializes to null and is turned into EMPTY_ITEM_SAVE rather
            // than returned.
            var s=JsonSerializer.Deserialize<ArenaItemRuntimeStateV01>(json,Options)??throw new InvalidOperationException("EMPTY_ITEM_SAVE");ValidateShape(s,false);return s;
        }
        public static void Validate(ArenaItemRuntimeStateV01 state,ArenaItemCatalogV01 catalog,bool production)
        {
            // The catalog is checked first so every Require below looks up definitions in a
            // catalog that has already passed its own checks.
            catalog.Validate();ValidateShape(state,production);
            foreach(var item in AllItems(state))
            {
                var definition=catalog.Require(item.ItemDefinitionId);
                // Quantity must lie between 1 and the definition's maximum, and a non-stackable
                // item must be exactly 1; with a stackable maximum of 5, quantity 5 passes and 6
                // throws.
                if(item.Quantity<1||item.Quantity>definition.MaximumQuantity||(!definition.Stackable&&item.Quantity!=1))throw new InvalidOperationException("ITEM_QUANTITY_INVALID");
                // Condition without a maximum is accepted only when every one of these literal
                // values matches and the condition lies within 0..10000.
                bool artifactRuntimeSentinel=item.CurrentCondition.HasValue&&item.MaximumCondition==null&&definition.Family==ArenaItemFamilyV01.Artifact&&
                    definition.OriginalItemId==141&&definition.CurrentConditionRule=="ARTIFACT_RUNTIME"&&item.ArtifactId=="0x8D"&&item.CurrentCondition>=0&&item.CurrentCondition<=10000;
                // Outside that case, a condition needs a maximum and must lie within 0..maximum; a
                // null condition passes whatever the maximum.
                if(item.CurrentCondition is not null&&!artifactRuntimeSentinel&&(item.MaximumCondition is null||item.CurrentCondition<0||item.CurrentCondition>item.MaximumCondition))
                    throw new InvalidOperationException("ITEM_CONDITION_INVALID");
                if(item.CurrentCharges is not null&&(item.MaximumCharges is null||item.CurrentCharges<0||item.CurrentCharges>item.MaximumCharges))throw new InvalidOperationException("ITEM_CHARGES_INVALID");
            }
            foreach(var assignment in state.Equipment.EquippedInstanceBySlot)
            {
                // SingleOrDefault also throws if two inventory items share the id, though
                // ValidateShape has already rejected duplicates.
                var itemAssignment=state.Inventory.Items.SingleOrDefault(x=>x.ItemInstanceId==assignment.Value)??throw new InvalidOperationException("EQUIPPED_ITEM_NOT_IN_INVENTORY");
                if(catalog.Require(itemAssignment.ItemDefinitionId).EquipmentSlot!=assignment.Key)throw new InvalidOperationException("EQUIPMENT_SLOT_INVALID");
            }
        }
        private static void ValidateShape(ArenaItemRuntimeStateV01 state,bool production)
        {
            if(state.SchemaId!="ARENA_INVENTORY_PERSISTENCE_V01")throw new InvalidOperationException("ITEM_SCHEMA_MISMATCH");
            // Capacity must be exactly 40, and the item count may not exceed it.
            if(state.Inventory.Capacity!=40||state.Inventory.Items.Count>state.Inventory.Capacity)throw new InvalidOperationException("INVENTORY_CAPACITY_INVALID");
            var all=AllItems(state).ToArray();
            if(all.Any(x=>string.IsNullOrWhiteSpace(x.ItemInstanceId))||all.Select(x=>x.ItemInstanceId).Distinct(StringComparer.Ordinal).Count()!=all.Length)throw new InvalidOperationException("ITEM_INSTANCE_IDS_INVALID");
            // World item and container stable ids are pooled, so one id cannot name both a world
            // item and a container.
            var world=state.WorldItems.Select(x=>x.StableInstanceId).Concat(state.Containers.Select(x=>x.StableInstanceId)).ToArray();
            if(world.Any(string.IsNullOrWhiteSpace)||world.Distinct(StringComparer.Ordinal).Count()!=world.Length)throw new InvalidOperationException("WORLD_INSTANCE_IDS_INVALID");
            // A null DoorKeyId matches neither bound and passes; a set key must be 0..11, and its
            // record must leave the embedded item's definition and instance ids blank.
            if(state.WorldItems.Any(x=>x.DoorKeyId is < 0 or >=12||
                (x.DoorKeyId!=null&&(!string.IsNullOrWhiteSpace(x.Item.ItemDefinitionId)||!string.IsNullOrWhiteSpace(x.Item.ItemInstanceId)))))throw new InvalidOperationException("WORLD_DOOR_KEY_RECORD_INVALID");
            if(production&&all.Any(x=>x.ReviewOnly))throw new InvalidOperationException("REVIEW_ONLY_ITEM_IN_PRODUCTION");
        }
        /// <summary>
        /// Collected world items and door key records are left out, so their embedded items take no
        /// part in id uniqueness or the per-item checks in Validate.
        /// </summary>
        private static IEnumerable<ArenaItemInstanceV01> AllItems(ArenaItemRuntimeStateV01 s)=>s.Inventory.Items.Concat(s.WorldItems.Where(x=>!x.Collected&&x.DoorKeyId==null).Select(x=>x.Item)).Concat(s.Containers.SelectMany(x=>x.Contents));
    }
}
