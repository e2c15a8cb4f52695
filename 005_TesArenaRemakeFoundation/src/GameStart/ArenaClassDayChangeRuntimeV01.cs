/*
 * Repairs damaged items for a character whose class code is 17 when game time crosses day
 * boundaries. Each repair runs as a condition transaction against a cloned item state. The clone
 * replaces the live state only if something was repaired, and item effects are then re-projected
 * onto the RPG state. A failed transaction throws before the live state changes.
 */
using System;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    public static class ArenaClassDayChangeRuntimeV01
    {
        public static int ApplyKnightRepair(ArenaGlobalRpgRegistryV01 registry,ArenaGlobalRpgStateV01 rpg,ArenaItemCatalogV01 catalog,ArenaItemRuntimeStateV01 items,long startingMinutes,long endingMinutes)
        {
            if(startingMinutes<0||endingMinutes<startingMinutes)throw new ArgumentOutOfRangeException(nameof(endingMinutes));
            // Counts midnight crossings, not elapsed minutes: 1439 to 1441 gives 1 day, while 0 to
            // 1439 gives 0.
            long days=endingMinutes/1440L-startingMinutes/1440L;
            if(days==0||registry.Class(rpg.ClassId).FullClassCode!=17)return 0;
            int rate=10*rpg.DisplayLevel;
            ArenaItemRuntimeStateV01 staged=items.Clone();
            ArenaInventoryTransactionRuntimeV01 transactions=new ArenaInventoryTransactionRuntimeV01(catalog,new ArenaDefinitionEquipmentPermissionAuthorityV01());
            int repaired=0;
            foreach(ArenaItemInstanceV01 item in staged.Inventory.Items.ToArray())
            {
                int family=catalog.Require(item.ItemDefinitionId).OriginalCategory;
                if((family==0||family==1)&&
                   item.CurrentCondition.HasValue&&item.MaximumCondition.HasValue&&item.CurrentCondition.Value<item.MaximumCondition.Value)
                {
                    int missing=item.MaximumCondition.Value-item.CurrentCondition.Value;
                    // Full repair needs the ceiling of missing over rate in days. With rate 30 and
                    // missing 70 that is 3 days; 2 days restores only 60.
                    int possible=days>=(missing+(long)rate-1)/rate?missing:checked((int)(days*rate));
                    // The id is built from session, time span and item, so one day change gives
                    // each item a fixed id.
                    ArenaItemTransactionRequestV01 request=new ArenaItemTransactionRequestV01{TransactionId="KNIGHT-DAY:"+staged.GameSessionGenerationId+":"+startingMinutes+":"+endingMinutes+":"+item.ItemInstanceId,Kind=ArenaItemTransactionKindV01.ModifyCondition,ItemInstanceId=item.ItemInstanceId,Amount=possible};
                    ArenaItemTransactionResultV01 result=transactions.Execute(staged,request);
                    if(!result.Committed)throw new InvalidOperationException("KNIGHT_REPAIR_TRANSACTION_FAILED:"+result.Code);
                    repaired++;
                }
            }
            if(repaired==0)return 0;
            items.CopyFrom(staged);
            ArenaItemRpgProjectionV01.Project(items,catalog,rpg);
            return repaired;
        }
    }
}
