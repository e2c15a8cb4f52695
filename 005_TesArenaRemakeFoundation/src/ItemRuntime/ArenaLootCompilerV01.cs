/*
 * Fills a container with loot once, reproducibly from its LootSeed, and marks it LootGenerated so
 * later calls return the stored contents unchanged. Unresolved tables throw, fixed-only tables
 * keep the preset contents, and weighted tables roll a seeded count of entries. Looted is set true
 * only when the container ends up empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.ItemRuntime
{
    public sealed class ArenaLootCompilerV01
    {
        private readonly ArenaItemCatalogV01 catalog;private readonly ArenaLootTableRegistryV01 tables;
        public ArenaLootCompilerV01(ArenaItemCatalogV01 catalog,ArenaLootTableRegistryV01 tables){this.catalog=catalog;this.tables=tables;}
        public IReadOnlyList<ArenaItemInstanceV01> Generate(ArenaContainerInstanceV01 container)
        {
            if(container.LootGenerated)return container.Contents;
            var table=tables.Require(container.LootTableId);
            if(table.AuthorityStatus==ArenaLootAuthorityStatusV01.UnresolvedFailClosed)throw new InvalidOperationException("LOOT_AUTHORITY_UNRESOLVED_FAIL_CLOSED");
            if(table.AuthorityStatus==ArenaLootAuthorityStatusV01.FixedOnly){container.LootGenerated=true;container.Looted=container.Contents.Count==0;return container.Contents;}
            if(table.Entries.Count==0||table.RollCountMinimum<0||table.RollCountMaximum<table.RollCountMinimum)throw new InvalidOperationException("LOOT_TABLE_INVALID");
            var rng=new ArenaLootRngV01(container.LootSeed);
            int rolls=table.RollCountMinimum+rng.Next(table.RollCountMaximum-table.RollCountMinimum+1);
            int totalWeight=table.Entries.Sum(x=>x.Weight);
            for(int roll=0;roll<rolls;roll++)
            {
                // Subtracts each weight until pick falls under one; with weights 3 and 1, pick 3
                // skips the first, drops to 0 and selects the second.
                int pick=rng.Next(totalWeight);var entry=table.Entries[0];
                foreach(var candidate in table.Entries){if(pick<candidate.Weight){entry=candidate;break;}pick-=candidate.Weight;}
                var definition=catalog.Require(entry.ItemDefinitionId);
                int qty=entry.MinimumQuantity+rng.Next(entry.MaximumQuantity-entry.MinimumQuantity+1);
                // Condition is a random percent of the definition's maximum, floored but never
                // below 1: maximum 200 at 50 percent gives 100, maximum 1 at 10 percent gives 1.
                int? condition=definition.ConditionMaximum is >0 && entry.ConditionPercentMinimum is {} minimum && entry.ConditionPercentMaximum is {} maximum
                    ? Math.Max(1,definition.ConditionMaximum.Value*(minimum+rng.Next(maximum-minimum+1))/100) : null;
                // Ids combine the container's stable id with the roll index, so they are unique
                // within the container and repeat on regeneration from the same seed.
                container.Contents.Add(new ArenaItemInstanceV01{ItemInstanceId=$"{container.StableInstanceId}:loot:{roll}",ItemDefinitionId=definition.ItemDefinitionId,Quantity=qty,CurrentCondition=condition,MaximumCondition=definition.ConditionMaximum});
            }
            container.LootGenerated=true;container.Looted=container.Contents.Count==0;return container.Contents;
        }
        private sealed class ArenaLootRngV01
        {
            /// <summary>
            /// A zero seed becomes 1 because multiplying zero always yields zero.
            /// </summary>
            private ulong state;public ArenaLootRngV01(ulong seed){state=seed==0?1UL:seed;}
            public int Next(int exclusive){if(exclusive<=0)throw new InvalidOperationException("RNG_RANGE_INVALID");
                // Multiplication wraps modulo 2^64; bits 16 to 31 are then reduced to
                // 0..exclusive-1.
                state*=7143469UL;return (int)((ushort)(state>>16)%exclusive);
            }
        }
    }
}
