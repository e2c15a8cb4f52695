/*
 * Runs three artifact uses, each working on items.Clone() and on a view built by saving and
 * reloading owner. Each use method finds the instance, checks its catalog family and its projected
 * artifact id, applies the effect to the view, and runs any inventory transactions on the clone.
 * Results are written back through CopyFrom and CopyRpgState only at the end. BeginOghma leaves a
 * pending allocation that AdjustOghma edits one point at a time and CommitOghma applies, so the
 * calls must come in that order, with Adjust repeated until no points remain.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>Single owner for the Oghma Infinitum, Skeleton Key and King Orgnum's Coffer artifact uses.</summary>
    public static class ArenaArtifactInventoryUseRuntimeV01
    {
        /// <summary>Consumes the retail-stackless artifact and prepares a reversible attribute-only Oghma allocation rather than consuming its XP pool or promoting pending level-up UI.</summary>
        public static ArenaMagicItemUseResultV01 BeginOghma(ArenaItemCatalogV01 catalog, ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 owner, string itemInstanceId)
        {
            // Every rejection returns the same result with false flags, zero numbers and null, so
            // callers can tell failures apart only by the code.
            ArenaMagicItemUseResultV01 Reject(string code) => new ArenaMagicItemUseResultV01(false, false, 0, 0, null, code);
            // Only one attribute allocation may be open at a time: a pending Oghma allocation or a
            // pending level-up blocks a new use before any item is looked up.
            if (owner.PendingOghmaAllocation != null) return Reject("OGHMA_ALLOCATION_ALREADY_PENDING");
            if (owner.PendingLevelUp != null) return Reject("ATTRIBUTE_ALLOCATION_ALREADY_PENDING");
            // SingleOrDefault gives null when no inventory entry has this id, and it throws if two
            // entries share it.
            ArenaItemInstanceV01 item = System.Linq.Enumerable.SingleOrDefault(items.Inventory.Items, i => i.ItemInstanceId == itemInstanceId);
            if (item == null) return Reject("ITEM_NOT_FOUND");
            // The family check runs on the catalog definition; the exact artifact id is only known
            // after projection below.
            if (catalog.Require(item.ItemDefinitionId).Family != ArenaItemFamilyV01.Artifact) return Reject("OGHMA_ARTIFACT_REQUIRED");
            var nextItems = items.Clone();
            // Saving and reloading owner produces the working view that the effect changes; owner
            // only receives it through CopyRpgState at the end.
            ArenaGlobalRpgStateV01 view = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(owner));
            ArenaItemRpgProjectionV01.Project(nextItems, catalog, view);
            // Single throws if projection produced no RPG item for this instance id.
            ArenaRpgItemStateV01 artifactState = System.Linq.Enumerable.Single(view.Items, i => i.StableInstanceId == itemInstanceId);
            // A null ArtifactId becomes 0 and fails the comparison, so an artifact without a
            // projected id is rejected here.
            if (unchecked((int)(artifactState.ArtifactId ?? 0)) != 142) return Reject("OGHMA_ARTIFACT_REQUIRED");
            // Adds up, over every attribute, how far its percent value is below 100, counting
            // values at or above 100 as 0. Example: attributes at 90, 100 and 75 give 10 + 0 + 25
            // = 35.
            int remaining = System.Linq.Enumerable.Sum(view.AttributesEncoded.Values, value => Math.Max(0, 100 - ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(value)));
            // The pool is capped at 50: 35 points of room gives 35, and 300 points of room gives
            // 50. A value of 0 means every attribute is already at 100 or more.
            int initial = Math.Min(50, remaining);
            var inventory = new ArenaInventoryTransactionRuntimeV01(catalog, new ArenaDefinitionEquipmentPermissionAuthorityV01());
            // Destroys the instance's whole quantity; the transaction id embeds the session
            // generation and the next sequence number.
            ArenaItemTransactionResultV01 consumed = inventory.Execute(nextItems, new ArenaItemTransactionRequestV01 { TransactionId = $"OGHMA:{nextItems.GameSessionGenerationId}:{nextItems.TransactionSequence + 1}:CONSUME", Kind = ArenaItemTransactionKindV01.Destroy, ItemInstanceId = itemInstanceId, Amount = item.Quantity });
            if (!consumed.Committed) return Reject(consumed.Code);
            // Re-projects after the destroy so the view matches the inventory without the consumed
            // artifact.
            ArenaItemRpgProjectionV01.Project(nextItems, catalog, view);
            // When no points can be granted, the use restores health to the derived maximum
            // instead. Otherwise baseline and draft start as separate ordinal-keyed dictionaries
            // holding the current attributes: AdjustOghma edits the draft and uses the baseline as
            // its floor.
            if (initial == 0) view.Health = view.Derived.MaximumHealth; else view.PendingOghmaAllocation = new ArenaOghmaAllocationStateV01 { TransactionId = $"OGHMA:{nextItems.GameSessionGenerationId}:{nextItems.TransactionSequence}", ConsumedItemInstanceId = itemInstanceId, InitialPoints = initial, RemainingPoints = initial, BaselineAttributesEncoded = new Dictionary<string, byte>(view.AttributesEncoded, StringComparer.Ordinal), DraftAttributesEncoded = new Dictionary<string, byte>(view.AttributesEncoded, StringComparer.Ordinal) };
            // Items are written back only after every check and the destroy transaction have
            // succeeded.
            items.CopyFrom(nextItems);
            ArenaCommerceRuntimeV01.CopyRpgState(owner, view);
            return new ArenaMagicItemUseResultV01(true, true, 0, 0, null, initial == 0 ? "OGHMA_ALL_ATTRIBUTES_MAXIMUM" : "OGHMA_ALLOCATION_REQUIRED");
        }

        /// <summary>
        /// Moves one point between the pool and one draft attribute. Nothing reaches owner's live
        /// attributes until CommitOghma.
        /// </summary>
        public static ArenaOghmaAdjustmentResultV01 AdjustOghma(ArenaGlobalRpgStateV01 owner, ArenaAttributeIdV01 attributeId, int delta)
        {
            ArenaOghmaAllocationStateV01 pending = owner.PendingOghmaAllocation;
            string key = attributeId.ToString();
            if (pending == null) return new ArenaOghmaAdjustmentResultV01(false, false, "NO_OGHMA_ALLOCATION_PENDING", attributeId, 0, 0);
            // Rejects any delta other than +1 or -1, and any attribute missing from the draft or
            // the baseline.
            if ((delta != 1 && delta != -1) || !pending.DraftAttributesEncoded.TryGetValue(key, out byte draft) || !pending.BaselineAttributesEncoded.TryGetValue(key, out byte entryBaseline)) return new ArenaOghmaAdjustmentResultV01(false, false, "INVALID_OGHMA_ADJUSTMENT", attributeId, 0, pending.RemainingPoints);
            // Comparisons are made in percent units converted from the encoded bytes.
            int value = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(draft), baseline = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(entryBaseline), next = value + delta;
            // Raising an attribute needs a free point and stops at 100 percent; the second result
            // flag reports whether the pool is empty.
            if (delta > 0 && (pending.RemainingPoints == 0 || next > 100)) return new ArenaOghmaAdjustmentResultV01(false, pending.RemainingPoints == 0, "ATTRIBUTE_OR_POOL_MAXIMUM", attributeId, value, pending.RemainingPoints);
            // Lowering cannot go below the attribute's value when the allocation began. Example:
            // with baseline 60 and draft 62, two decrements succeed and a third is rejected.
            if (delta < 0 && value <= baseline) return new ArenaOghmaAdjustmentResultV01(false, false, "ATTRIBUTE_ENTRY_BASELINE", attributeId, value, pending.RemainingPoints);
            // The encoded value is clamped to 255 before the checked byte cast.
            pending.DraftAttributesEncoded[key] = checked((byte)Math.Min(255, ArenaGlobalRpgMathV01.PercentToEncodedUnsigned(next)));
            // Subtracting delta spends a point on +1 and returns one to the pool on -1.
            pending.RemainingPoints -= delta;
            return new ArenaOghmaAdjustmentResultV01(true, pending.RemainingPoints == 0, pending.RemainingPoints == 0 ? "OGHMA_ALLOCATION_READY_TO_COMMIT" : "OGHMA_POINT_ALLOCATED", attributeId, next, pending.RemainingPoints);
        }

        /// <summary>
        /// Applies a fully spent draft to owner and clears the pending allocation; it fails while
        /// any points remain.
        /// </summary>
        public static ArenaOghmaCommitResultV01 CommitOghma(ArenaGlobalRpgStateV01 owner, ArenaClassDefinitionV01 arenaClass)
        {
            ArenaOghmaAllocationStateV01 pending = owner.PendingOghmaAllocation;
            if (pending == null) return new ArenaOghmaCommitResultV01(false, "NO_OGHMA_ALLOCATION_PENDING", 0);
            if (pending.RemainingPoints != 0) return new ArenaOghmaCommitResultV01(false, "OGHMA_POINTS_REMAINING", pending.RemainingPoints);
            // These three values are saved because the recalculation below may change them, and
            // they are restored right after it.
            int fatigue = owner.Health, magicka = owner.Magicka, storedFatigue = owner.FatigueStored;
            // Each draft value becomes both the live attribute and its recovery ceiling.
            foreach (var (key, value) in pending.DraftAttributesEncoded) { owner.AttributesEncoded[key] = value; owner.AttributeRecoveryCeilingsEncoded[key] = value; }
            // A key that does not parse as an attribute id is still written above but is not
            // recalculated.
            foreach (string key in pending.DraftAttributesEncoded.Keys) if (Enum.TryParse(key, out ArenaAttributeIdV01 attributeId)) ArenaCharacterRuntimeV01.RecalculateAfterLevelAttributeEdit(owner, arenaClass, attributeId);
            // Clearing the pending allocation lets BeginOghma and AdjustOghma see that no
            // allocation is open.
            owner.Health = fatigue; owner.Magicka = magicka; owner.FatigueStored = storedFatigue; owner.PendingOghmaAllocation = null;
            return new ArenaOghmaCommitResultV01(true, "OGHMA_ALLOCATION_COMMITTED", 0);
        }

        /// <summary>Uses the Skeleton Key's shared daily use, then prepares a pending door spell for the next interaction.</summary>
        public static ArenaMagicItemUseResultV01 UseSkeletonKey(ArenaItemCatalogV01 catalog, ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 owner, string itemInstanceId, uint originalWorldMinutes)
        {
            ArenaMagicItemUseResultV01 Reject(string code) => new ArenaMagicItemUseResultV01(false, false, 0, 0, null, code);
            ArenaItemInstanceV01 item = System.Linq.Enumerable.SingleOrDefault(items.Inventory.Items, i => i.ItemInstanceId == itemInstanceId);
            if (item == null) return Reject("ITEM_NOT_FOUND");
            if (catalog.Require(item.ItemDefinitionId).Family != ArenaItemFamilyV01.Artifact) return Reject("SKELETON_KEY_ARTIFACT_REQUIRED");
            // Owner gold and inventory gold must match as non-negative int values, or the use is
            // rejected before anything is cloned.
            if (owner.Gold > int.MaxValue || items.Inventory.Gold < 0 || unchecked((int)owner.Gold) != items.Inventory.Gold) return Reject("GOLD_PROJECTION_MISMATCH");
            var nextItems = items.Clone();
            ArenaGlobalRpgStateV01 view = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(owner));
            ArenaItemRpgProjectionV01.Project(nextItems, catalog, view);
            ArenaRpgItemStateV01 artifactState = System.Linq.Enumerable.Single(view.Items, i => i.StableInstanceId == itemInstanceId);
            if (unchecked((int)(artifactState.ArtifactId ?? 0)) != 143) return Reject("SKELETON_KEY_ARTIFACT_REQUIRED");
            // The daily-use check and its bookkeeping run inside UseSkeletonsKey on the view;
            // false means the key was already used today.
            if (!ArenaEquipmentRuntimeV01.UseSkeletonsKey(view, artifactState, originalWorldMinutes)) return Reject("SKELETON_KEY_ALREADY_USED_TODAY");
            // The door spell waits in the view for the next interaction. No inventory transaction
            // runs, and items are never written back by this method.
            view.PendingDoorSpell = new ArenaPendingDoorSpellV01 { OpenChance = 2000 };
            view.SkeletonKeyInteractionEffectWord = 0;
            ArenaCommerceRuntimeV01.CopyRpgState(owner, view);
            // Condition and charges are read from the projected artifact state.
            return new ArenaMagicItemUseResultV01(true, false, artifactState.CurrentCondition, artifactState.Charges, null, "SKELETON_KEY_PREPARED");
        }


        /// <summary>Uses the retail-stackless King Orgnum's Coffer: applies its daily use, books the resulting condition change and any gold gained, and destroys the item once it is exhausted.</summary>
        public static ArenaMagicItemUseResultV01 UseCoffer(ArenaItemCatalogV01 catalog, ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 owner, string itemInstanceId, uint originalWorldMinutes)
        {
            ArenaMagicItemUseResultV01 Reject(string code) => new ArenaMagicItemUseResultV01(false, false, 0, 0, null, code);
            ArenaItemInstanceV01 item = System.Linq.Enumerable.SingleOrDefault(items.Inventory.Items, i => i.ItemInstanceId == itemInstanceId);
            if (item == null) return Reject("ITEM_NOT_FOUND");
            if (catalog.Require(item.ItemDefinitionId).Family != ArenaItemFamilyV01.Artifact) return Reject("COFFER_ARTIFACT_REQUIRED");
            if (item.CurrentCondition == null) return Reject("ITEM_HAS_NO_CONDITION");
            if (owner.Gold > int.MaxValue || items.Inventory.Gold < 0 || unchecked((int)owner.Gold) != items.Inventory.Gold) return Reject("GOLD_PROJECTION_MISMATCH");
            var nextItems = items.Clone();
            ArenaGlobalRpgStateV01 view = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(owner));
            ArenaItemRpgProjectionV01.Project(nextItems, catalog, view);
            ArenaRpgItemStateV01 artifactState = System.Linq.Enumerable.Single(view.Items, i => i.StableInstanceId == itemInstanceId);
            if (unchecked((int)(artifactState.ArtifactId ?? 0)) != 141) return Reject("COFFER_ARTIFACT_REQUIRED");
            // The daily use changes only the view. Exhaustion is detected afterwards by the
            // artifact state no longer being in view.Items.
            bool dailyUp = ArenaEquipmentRuntimeV01.UseKingOrgnumsCoffer(view, artifactState, originalWorldMinutes);
            bool exhausted = !view.Items.Contains(artifactState);
            // A call that neither passed the daily check nor exhausted the coffer is rejected; an
            // exhausting call still goes ahead.
            if (!dailyUp && !exhausted) return Reject("COFFER_ALREADY_USED_TODAY");
            // The gold gained is the view's gold minus owner's gold, computed in long so it cannot
            // overflow.
            long goldDelta = (long)view.Gold - owner.Gold;
            // A negative delta is rejected, and so is any gain that would push inventory gold past
            // int.MaxValue. Example: with 2,147,483,600 gold in the inventory, at most 47 more is
            // allowed.
            if (goldDelta < 0 || goldDelta > int.MaxValue - (long)nextItems.Inventory.Gold) return Reject("COFFER_GOLD_OUT_OF_RANGE");
            var inventory = new ArenaInventoryTransactionRuntimeV01(catalog, new ArenaDefinitionEquipmentPermissionAuthorityV01());
            // An exhausted coffer is destroyed outright. Otherwise Consume runs with the projected
            // condition minus the instance's stored condition.
            ArenaItemTransactionResultV01 conditionResult = inventory.Execute(nextItems, new ArenaItemTransactionRequestV01 { TransactionId = $"COFFER:{nextItems.GameSessionGenerationId}:{nextItems.TransactionSequence + 1}:CONDITION", Kind = exhausted ? ArenaItemTransactionKindV01.Destroy : ArenaItemTransactionKindV01.Consume, ItemInstanceId = itemInstanceId, Amount = exhausted ? item.Quantity : artifactState.CurrentCondition - item.CurrentCondition.Value });
            if (!conditionResult.Committed) return Reject(conditionResult.Code);
            if (goldDelta != 0)
            {
                // Gold is booked as a second transaction with the next sequence number. If it
                // fails, nothing is kept, because nextItems is never copied back.
                ArenaItemTransactionResultV01 goldResult = inventory.Execute(nextItems, new ArenaItemTransactionRequestV01 { TransactionId = $"COFFER:{nextItems.GameSessionGenerationId}:{nextItems.TransactionSequence + 1}:GOLD", Kind = ArenaItemTransactionKindV01.GainGold, Amount = checked((int)goldDelta) });
                if (!goldResult.Committed) return Reject(goldResult.Code);
            }
            // Any door spell pending in the view is cleared before the view is copied to owner.
            view.PendingDoorSpell = null;
            // Projects the final inventory into the view, then writes back items first and RPG
            // state second.
            ArenaItemRpgProjectionV01.Project(nextItems, catalog, view); items.CopyFrom(nextItems); ArenaCommerceRuntimeV01.CopyRpgState(owner, view);
            // The first flag is the daily-check result and the second marks exhaustion; an
            // exhausted coffer reports condition 0.
            return new ArenaMagicItemUseResultV01(dailyUp, exhausted, exhausted ? (ushort)0 : artifactState.CurrentCondition, artifactState.Charges, null, exhausted ? "COFFER_EXHAUSTED" : "COFFER_GOLD_GRANTED");
        }
    }
}
