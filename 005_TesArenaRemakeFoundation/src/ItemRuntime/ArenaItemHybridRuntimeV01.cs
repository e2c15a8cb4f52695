/*
 * Holds the mutable item-runtime data: one record per container, the whole state of inventory,
 * equipment, world items, containers and artifact identities, and the shape of a single
 * transaction request. Generation ids on the state and on each container tie records to a world
 * and map generation. The state can make a copy of itself by saving and loading, or take over
 * another state's values in place.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.ItemRuntime
{
    public sealed class ArenaContainerInstanceV01
    {
        public string StableInstanceId { get; set; } = "";
        public long WorldGenerationId { get; set; }
        public long MapGenerationId { get; set; }
        public string MapId { get; set; } = "";
        public string LevelId { get; set; } = "";
        public string SourceRecord { get; set; } = "";
        public ArenaContainerKindV01 Kind { get; set; }
        public bool Opened { get; set; }
        public bool Looted { get; set; }
        /// <summary>
        /// Opened, Looted and LootGenerated are independent flags, and nothing in this class keeps
        /// them consistent with each other or with Contents.
        /// </summary>
        public bool LootGenerated { get; set; }
        public string LootTableId { get; set; } = "";
        public ulong LootSeed { get; set; }
        public List<ArenaItemInstanceV01> Contents { get; set; } = new List<ArenaItemInstanceV01>();
        public string RespawnPolicy { get; set; } = "NEVER_WITHIN_MAP_INSTANCE";
        /// <summary>
        /// The stable id of the object the container belongs to (a corpse's actor), blank for none.
        /// </summary>
        public string ParentObjectId { get; set; } = "";
    }

    public sealed class ArenaItemRuntimeStateV01
    {
        public string SchemaId { get; set; } = "ARENA_INVENTORY_PERSISTENCE_V01";
        public long GameSessionGenerationId { get; set; }
        public long CharacterGenerationId { get; set; }
        public long WorldGenerationId { get; set; }
        public long MapGenerationId { get; set; }
        public ArenaInventoryStateV01 Inventory { get; set; } = new ArenaInventoryStateV01();
        public ArenaEquipmentStateV01 Equipment { get; set; } = new ArenaEquipmentStateV01();
        public List<ArenaWorldItemInstanceV01> WorldItems { get; set; } = new List<ArenaWorldItemInstanceV01>();
        public List<ArenaContainerInstanceV01> Containers { get; set; } = new List<ArenaContainerInstanceV01>();
        /// <summary>
        /// Ordinal comparison makes artifact identities case-sensitive, so ids that differ only in
        /// letter case count as distinct.
        /// </summary>
        public HashSet<string> ArtifactIdentities { get; set; } = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts from a fixed seed unless it is set; RngConsumptionCount is kept alongside it.
        /// </summary>
        public ulong RngState { get; set; } = 0x13579BDFUL;
        public ulong RngConsumptionCount { get; set; }
        public long TransactionSequence { get; set; }

        public ArenaItemRuntimeStateV01 Clone()
        {
            // The copy passes through the saved form, so the clone holds only what Save writes and
            // Load reads back.
            return ArenaItemPersistenceV01.Load(ArenaItemPersistenceV01.Save(this, false));
        }

        public void CopyFrom(ArenaItemRuntimeStateV01 other)
        {
            SchemaId = other.SchemaId;
            GameSessionGenerationId = other.GameSessionGenerationId;
            CharacterGenerationId = other.CharacterGenerationId;
            WorldGenerationId = other.WorldGenerationId;
            MapGenerationId = other.MapGenerationId;
            // Unlike Clone, these lines share references, so afterwards both states point at the
            // same inventory, equipment, lists and set, and a change made through either one is
            // seen by both.
            Inventory = other.Inventory;
            Equipment = other.Equipment;
            WorldItems = other.WorldItems;
            Containers = other.Containers;
            ArtifactIdentities = other.ArtifactIdentities;
            RngState = other.RngState;
            RngConsumptionCount = other.RngConsumptionCount;
            TransactionSequence = other.TransactionSequence;
        }
    }

    public sealed class ArenaItemTransactionRequestV01
    {
        public string TransactionId { get; set; } = "";
        public ArenaItemTransactionKindV01 Kind { get; set; }
        public ArenaItemInstanceV01 Item { get; set; }
        /// <summary>
        /// The id fields default to empty rather than null, but Item has no default and may be
        /// null.
        /// </summary>
        public string ItemInstanceId { get; set; } = "";
        public string SecondItemInstanceId { get; set; } = "";
        public string OwnerInstanceId { get; set; } = "";
        public int Amount { get; set; }
        public ArenaEquipmentSlotV01 Slot { get; set; }
    }
}
