/*
 * Repairs damaged items once for each game day crossed, but only for one class. Repairs run as
 * condition transactions on a clone of the item state. The original is overwritten, and RPG stats
 * re-projected, only after every repair commits.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaClassDayChangeRuntimeV01
{
    public static int ApplyKnightRepair(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 rpg,
        ArenaItemCatalogV01 catalog, ArenaItemRuntimeStateV01 items, long startingMinutes, long endingMinutes)
    {
        if (startingMinutes < 0 || endingMinutes < startingMinutes) throw new ArgumentOutOfRangeException("endingMinutes");
        // Counts midnight crossings, not elapsed time: minutes 1439 to 1441 give 1.
        long dayChanges = endingMinutes / 1440L - startingMinutes / 1440L;
        if (dayChanges == 0 || registry.Class(rpg.ClassId).FullClassCode != 17) return 0;
        int durabilityPerPoint = 10 * rpg.DisplayLevel;
        ArenaItemRuntimeStateV01 work = items.Clone();
        var tx = new ArenaInventoryTransactionRuntimeV01(catalog, new ArenaDefinitionEquipmentPermissionAuthorityV01());
        int repaired = 0;
        foreach (ArenaItemInstanceV01 item in work.Inventory.Items.ToArray())
        {
            if (catalog.Require(item.ItemDefinitionId).OriginalCategory is not (0 or 1) || item.CurrentCondition is not { } cur || item.MaximumCondition is not { } max || cur >= max) continue;
            int missing = max - cur;
            // Caps repair at the missing condition. At 30 per day with 70 missing, 2 days give 60,
            // while 3 days round up to the full 70.
            int amount = dayChanges >= ((long)missing + durabilityPerPoint - 1L) / durabilityPerPoint ? missing : checked((int)(dayChanges * durabilityPerPoint));
            // The ID ties each repair to its session, time window and item.
            var request = new ArenaItemTransactionRequestV01
            {
                TransactionId = $"KNIGHT-DAY:{work.GameSessionGenerationId}:{startingMinutes}:{endingMinutes}:{item.ItemInstanceId}",
                Kind = ArenaItemTransactionKindV01.ModifyCondition, ItemInstanceId = item.ItemInstanceId, Amount = amount
            };
            var result = tx.Execute(work, request);
            // A failure throws before CopyFrom, so the caller's items stay unchanged.
            if (!result.Committed) throw new InvalidOperationException("KNIGHT_REPAIR_TRANSACTION_FAILED:" + result.Code);
            repaired++;
        }
        if (repaired == 0) return 0;
        items.CopyFrom(work);
        ArenaItemRpgProjectionV01.Project(items, catalog, rpg);
        return repaired;
    }
}
