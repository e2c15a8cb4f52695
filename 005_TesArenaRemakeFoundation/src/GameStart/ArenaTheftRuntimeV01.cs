/*
 * Resolves thieving actions into receipts: lockpicking building entrances and doors, stealing shop
 * stock, sneaking into inn rooms and pickpocketing citizens. It also serves narrative content
 * through a lazily built provider tied to the current source session. Each theft method first
 * returns any receipt already stored under its transaction id, so a replayed id gives the same
 * result without a new roll. Rolls go through ArenaOriginalThievingRuntimeV01.Attempt, FromAttempt
 * turns the roll into an outcome, and Record stores every receipt, rejections included. Shop, inn
 * and pickpocket attempts work on clones of commerce, item and RPG state and copy the clones back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Stateless apart from its two dependencies; all mutable theft data lives in the
    /// ArenaTheftStateV01 passed to each call, so one instance can serve many states.
    /// </summary>
    public sealed class ArenaTheftRuntimeV01
    {
        /// <summary>
        /// Used to validate stolen items when they are added to inventory, and to project inventory
        /// onto RPG state after a shop theft.
        /// </summary>
        private readonly ArenaItemCatalogV01 catalog;
        /// <summary>
        /// Only passed on to the inventory transaction that adds a stolen item.
        /// </summary>
        private readonly IArenaEquipmentPermissionAuthorityV01 equipmentAuthority;
        public ArenaTheftRuntimeV01(ArenaItemCatalogV01 catalog, IArenaEquipmentPermissionAuthorityV01 equipmentAuthority)
        {
            this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            this.equipmentAuthority = equipmentAuthority ?? throw new ArgumentNullException(nameof(equipmentAuthority));
            // The catalog is validated once, at construction, rather than on each theft.
            catalog.Validate();
        }
        /// <summary>
        /// Building entrances get a rolled difficulty instead of a stored lock level, and the door
        /// itself is not changed here; on success the receipt is all the caller gets.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 AttemptBuildingLock(ArenaTheftStateV01 state, ArenaGlobalRpgStateV01 rpg, string transactionId, string mapId, string transitionId, ArenaBuildingAccessBindingV01 binding, long? worldMinutes = null)
        {
            if (state.Receipts.TryGetValue(transactionId, out ArenaTheftTransactionReceiptV01 prior)) return prior;
            // Invalid identities are still recorded, under whatever transactionId was given.
            if (string.IsNullOrWhiteSpace(transactionId) || string.IsNullOrWhiteSpace(mapId) || string.IsNullOrWhiteSpace(transitionId))
                return Record(state, Basic(transactionId, transitionId, ArenaTheftOutcomeKindV01.InvalidTarget, "BUILDING_LOCK_IDENTITY_INVALID"));
            // The state is bound to mapId before AttemptedLockIds is read, and that set is treated
            // as per map (LOCK_ALREADY_TRIED_THIS_MAP).
            state.BindMap(mapId);
            // A missing binding counts as not lockpickable, and no roll is made.
            if (binding == null) return Record(state, Basic(transactionId, transitionId, ArenaTheftOutcomeKindV01.NotLockpickable, "NOT_LOCKPICKABLE"));
            binding.Validate();
            // The access policy decides, possibly by time of day through worldMinutes, whether a
            // lockpick may be tried at all.
            if (!ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(binding, worldMinutes))
                return Record(state, Basic(transactionId, transitionId, ArenaTheftOutcomeKindV01.NotLockpickable, "NOT_LOCKPICKABLE"));
            // Only failed attempts are added to the set below, so each failed lock gets one try
            // per map, while a success does not block later tries.
            if (state.AttemptedLockIds.Contains(transitionId))
                return Record(state, Basic(transactionId, transitionId, ArenaTheftOutcomeKindV01.NotLockpickable, "LOCK_ALREADY_TRIED_THIS_MAP"));
            // Both the difficulty roll and the attempt run against the live rpg, not a clone, so
            // any RNG use lands on it directly.
            int difficulty = ArenaOriginalThievingRuntimeV01.RollBuildingLockDifficulty(rpg);
            var attempt = ArenaOriginalThievingRuntimeV01.Attempt(rpg, difficulty);
            var receipt = FromAttempt(transactionId, transitionId, attempt, ArenaTheftOutcomeKindV01.LockpickSuccess,
                ArenaTheftOutcomeKindV01.LockpickFailedUnnoticed, ArenaTheftOutcomeKindV01.LockpickFailedNoticed,
                "BUILDING_LOCKPICK_SUCCESS", "BUILDING_LOCKPICK_FAILED_UNNOTICED", "BUILDING_LOCKPICK_FAILED_NOTICED");
            // Only building locks record TargetDifficulty on the receipt.
            receipt.TargetDifficulty = difficulty;
            if (!attempt.Success) state.AttemptedLockIds.Add(transitionId);
            return Record(state, receipt);
        }
        public ArenaTheftTransactionReceiptV01 AttemptDoorLock(ArenaTheftStateV01 state, ArenaGlobalRpgStateV01 rpg, string transactionId, string mapId, ArenaDoorStateV01 door)
        {
            if (state.Receipts.TryGetValue(transactionId, out ArenaTheftTransactionReceiptV01 prior)) return prior;
            state.BindMap(mapId);
            // An unlocked door gets an Unlocked receipt and no roll.
            if (!door.Locked) return Record(state, Basic(transactionId, door.StableDoorId, ArenaTheftOutcomeKindV01.Unlocked, "ALREADY_UNLOCKED"));
            // A door that needs a key or item can still be picked if it also has a positive lock
            // level. For example, RequiredKeyId set with LockLevel 3 falls through and rolls at
            // difficulty 3, while LockLevel null or 0 gives KEY_REQUIRED.
            if ((door.RequiredKeyId != null || !string.IsNullOrWhiteSpace(door.RequiredItemId)) && (door.LockLevel == null || door.LockLevel <= 0))
                return Record(state, Basic(transactionId, door.StableDoorId, ArenaTheftOutcomeKindV01.KeyRequired, "KEY_REQUIRED"));
            // Here there is no key requirement, so a null or non-positive lock level means the
            // door cannot be picked.
            int difficulty = door.LockLevel ?? 0;
            if (difficulty <= 0) return Record(state, Basic(transactionId, door.StableDoorId, ArenaTheftOutcomeKindV01.NotLockpickable, "NOT_LOCKPICKABLE"));
            if (state.AttemptedLockIds.Contains(door.StableDoorId)) return Record(state, Basic(transactionId, door.StableDoorId, ArenaTheftOutcomeKindV01.NotLockpickable, "LOCK_ALREADY_TRIED_THIS_MAP"));
            var attempt = ArenaOriginalThievingRuntimeV01.Attempt(rpg, difficulty);
            var receipt = FromAttempt(transactionId, door.StableDoorId, attempt, ArenaTheftOutcomeKindV01.LockpickSuccess,
                ArenaTheftOutcomeKindV01.LockpickFailedUnnoticed, ArenaTheftOutcomeKindV01.LockpickFailedNoticed,
                "LOCKPICK_SUCCESS", "LOCKPICK_FAILED_UNNOTICED", "LOCKPICK_FAILED_NOTICED");
            // Success changes the passed door in place. Failure only marks it as tried for this
            // map.
            if (attempt.Success) door.Locked = false;
            else state.AttemptedLockIds.Add(door.StableDoorId);
            return Record(state, receipt);
        }
        public ArenaTheftTransactionReceiptV01 AttemptShopTheft(ArenaTheftStateV01 theftState, ArenaCommerceStateV01 commerce,
            ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaShopTheftRequestV01 request)
        {
            if (theftState.Receipts.TryGetValue(request.TransactionId, out ArenaTheftTransactionReceiptV01 prior)) return prior;
            // Optimistic concurrency check: the service must exist with the requested family, and
            // both the player and service versions in the request must match the current ones, or
            // the request is rejected as stale.
            if (!commerce.Services.TryGetValue(request.ServiceStableId, out ArenaServiceInstanceStateV01 service) || service == null ||
                service.Family != request.ServiceFamily || request.ExpectedPlayerStateVersion != commerce.PlayerStateVersion ||
                request.ExpectedServiceStateVersion != service.Version)
                return Record(theftState, Basic(request.TransactionId, request.StockEntryId, ArenaTheftOutcomeKindV01.StaleState, "STALE_SERVICE_OR_PLAYER_STATE"));
            // SingleOrDefault throws if two stock entries share the id; a missing entry gives null
            // and is rejected below.
            var stock = service.Stock.SingleOrDefault(value => value.StockEntryId == request.StockEntryId);
            // Quantities below 1 are raised to 1, so a request for 0 steals one unit.
            int quantity = Math.Max(1, request.Quantity);
            // Only Store equipment and Mages Guild magic items can be stolen, the entry must hold
            // at least the requested quantity, and a non-positive difficulty rejects the request.
            if (!((service.Family == ArenaServiceFamilyV01.Store && stock?.StockKind == ArenaCommerceStockKindV01.Equipment) ||
                  (service.Family == ArenaServiceFamilyV01.MagesGuild && stock?.StockKind == ArenaCommerceStockKindV01.MagesGuildMagicItem)) ||
                stock == null || stock.Quantity < quantity || request.TargetDifficulty <= 0)
                return Record(theftState, Basic(request.TransactionId, request.StockEntryId, ArenaTheftOutcomeKindV01.NotStealable, "SHOP_STOCK_NOT_STEALABLE"));
            // All changes are made on clones and copied back only at the end, so a failed roll or
            // failed inventory add leaves items and commerce untouched.
            ArenaItemRuntimeStateV01 itemClone = items.Clone();
            ArenaCommerceStateV01 commerceClone = commerce.Clone();
            // The RPG clone is made by a save/load round trip through the persistence layer.
            ArenaGlobalRpgStateV01 rpgClone = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(rpg));
            ArenaServiceInstanceStateV01 cloneService = commerceClone.Services[request.ServiceStableId];
            ArenaCommerceStockEntryV01 cloneStock = cloneService.Stock.Single(value => value.StockEntryId == request.StockEntryId);
            var attempt = ArenaOriginalThievingRuntimeV01.Attempt(rpgClone, request.TargetDifficulty);
            var result = FromAttempt(request.TransactionId, request.StockEntryId, attempt,
                ArenaTheftOutcomeKindV01.ShopTheftSuccess, ArenaTheftOutcomeKindV01.ShopTheftFailedUnnoticed,
                ArenaTheftOutcomeKindV01.ShopTheftFailedNoticed, "SHOP_THEFT_SUCCESS", "SHOP_THEFT_FAILED_UNNOTICED", "SHOP_THEFT_FAILED_NOTICED");
            // Before and after values start equal and change only on a committed theft. Gold is
            // never changed by shop theft.
            result.GoldBefore = rpg.Gold; result.GoldAfter = rpg.Gold;
            result.PlayerStateVersionBefore = commerce.PlayerStateVersion; result.PlayerStateVersionAfter = commerce.PlayerStateVersion;
            result.ServiceStateVersionBefore = service.Version; result.ServiceStateVersionAfter = service.Version;
            // On a failed roll only the RPG clone is passed back through CopyRpgState; items and
            // commerce stay as they were.
            if (!attempt.Success) { ArenaCommerceRuntimeV01.CopyRpgState(rpg, rpgClone); return Record(theftState, result); }
            // The stolen item gets an id derived from the transaction id, e.g. "T7" gives
            // "T7:THEFT", and its item transaction uses "T7:ITEM".
            var item = cloneStock.Item.Clone(); item.ItemInstanceId = request.TransactionId + ":THEFT"; item.Quantity = quantity;
            var tx = new ArenaInventoryTransactionRuntimeV01(catalog, equipmentAuthority).Execute(itemClone,
                new ArenaItemTransactionRequestV01 { TransactionId = request.TransactionId + ":ITEM", Kind = ArenaItemTransactionKindV01.Add, Item = item });
            if (!tx.Committed)
            {
                // INVENTORY_FULL gets its own outcome, and any other rejection code maps to
                // InventoryUnavailable. The inventory code is kept as the result code.
                result.Outcome = tx.Code == "INVENTORY_FULL" ? ArenaTheftOutcomeKindV01.InventoryFull : ArenaTheftOutcomeKindV01.InventoryUnavailable;
                result.ResultCode = tx.Code; result.Committed = false; ArenaCommerceRuntimeV01.CopyRpgState(rpg, rpgClone); return Record(theftState, result);
            }
            cloneStock.Quantity -= quantity;
            // An emptied stock entry is removed, not left with quantity 0.
            if (cloneStock.Quantity == 0) cloneService.Stock.Remove(cloneStock);
            // Bumping both versions makes any request built against the old versions fail the
            // stale check.
            commerceClone.PlayerStateVersion++; cloneService.Version++; commerceClone.TransactionSequence++;
            // Inventory changes are projected onto the RPG clone before it is copied back.
            ArenaItemRpgProjectionV01.Project(itemClone, catalog, rpgClone);
            result.Committed = true; result.PlayerStateVersionAfter = commerceClone.PlayerStateVersion; result.ServiceStateVersionAfter = cloneService.Version;
            items.CopyFrom(itemClone); ArenaCommerceRuntimeV01.CopyRpgState(rpg, rpgClone);
            // Commerce is updated field by field. Services, ReceiptHistory and Negotiations are
            // swapped to the clone's collections, not merged.
            commerce.SchemaId = commerceClone.SchemaId; commerce.PlayerStateVersion = commerceClone.PlayerStateVersion; commerce.TransactionSequence = commerceClone.TransactionSequence;
            commerce.Services = commerceClone.Services; commerce.ReceiptHistory = commerceClone.ReceiptHistory; commerce.Negotiations = commerceClone.Negotiations;
            return Record(theftState, result);
        }
        /// <summary>
        /// A successful sneak grants an inn room through the same fields a paid room uses, with no
        /// gold charged.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 AttemptInnRoomSneak(ArenaTheftStateV01 theftState, ArenaCommerceStateV01 commerce, ArenaGlobalRpgStateV01 rpg, ArenaInnRoomSneakRequestV01 request)
        {
            if (theftState.Receipts.TryGetValue(request.TransactionId, out ArenaTheftTransactionReceiptV01 prior)) return prior;
            if (!commerce.Services.TryGetValue(request.ServiceStableId, out ArenaServiceInstanceStateV01 service) || service == null ||
                service.Family != ArenaServiceFamilyV01.Inn || request.ExpectedPlayerStateVersion != commerce.PlayerStateVersion ||
                request.ExpectedServiceStateVersion != service.Version)
                return Record(theftState, Basic(request.TransactionId, request.ServiceStableId, ArenaTheftOutcomeKindV01.StaleState, "STALE_INN_OR_PLAYER_STATE"));
            // A zero duration or non-positive difficulty means there is nothing to sneak into.
            if (request.DurationDays == 0 || request.TargetDifficulty <= 0)
                return Record(theftState, Basic(request.TransactionId, request.ServiceStableId, ArenaTheftOutcomeKindV01.NotStealable, "INN_ROOM_SNEAK_NOT_AVAILABLE"));
            // The base-rate lookup is used only to validate RoomIndex. Only
            // ArgumentOutOfRangeException becomes INN_ROOM_INDEX_INVALID; other exceptions
            // propagate.
            try { TownServices.ArenaTownServiceAuthorityV01.RequireInnRoomBaseRate(request.RoomIndex); }
            catch (ArgumentOutOfRangeException) { return Record(theftState, Basic(request.TransactionId, request.ServiceStableId, ArenaTheftOutcomeKindV01.InvalidTarget, "INN_ROOM_INDEX_INVALID")); }
            ArenaCommerceStateV01 commerceClone = commerce.Clone();
            ArenaServiceInstanceStateV01 cloneService = commerceClone.Services[request.ServiceStableId];
            ArenaGlobalRpgStateV01 rpgClone = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(rpg));
            var attempt = ArenaOriginalThievingRuntimeV01.Attempt(rpgClone, request.TargetDifficulty);
            // The target id combines service and room, e.g. service "INN1" and room 2 give
            // "INN1:ROOM:2".
            var result = FromAttempt(request.TransactionId, request.ServiceStableId + ":ROOM:" + request.RoomIndex.ToString(), attempt,
                ArenaTheftOutcomeKindV01.TheftSuccess, ArenaTheftOutcomeKindV01.TheftFailedUnnoticed,
                ArenaTheftOutcomeKindV01.TheftFailedNoticed, "INN_ROOM_SNEAK_SUCCESS", "INN_ROOM_SNEAK_FAILED_UNNOTICED", "INN_ROOM_SNEAK_FAILED_NOTICED");
            result.GoldBefore = rpg.Gold; result.GoldAfter = rpg.Gold;
            result.PlayerStateVersionBefore = commerce.PlayerStateVersion; result.PlayerStateVersionAfter = commerce.PlayerStateVersion;
            result.ServiceStateVersionBefore = service.Version; result.ServiceStateVersionAfter = service.Version;
            if (!attempt.Success) { ArenaCommerceRuntimeV01.CopyRpgState(rpg, rpgClone); return Record(theftState, result); }
            // The stay bound is in hours and capped at 255: 10 days gives 240, while 11 days gives
            // 264, which is held at 255.
            cloneService.RoomDurationBound = checked((byte)Math.Min(byte.MaxValue, request.DurationDays * 24));
            // Expiry is computed from the request's world time, so the caller must give the
            // current time.
            cloneService.RoomPaidUntil = TownServices.ArenaTownServiceAuthorityV01.ComputeInnRoomExpiry(request.WorldTime, request.DurationDays);
            commerceClone.PlayerStateVersion++; cloneService.Version++; commerceClone.TransactionSequence++; result.Committed = true;
            result.PlayerStateVersionAfter = commerceClone.PlayerStateVersion; result.ServiceStateVersionAfter = cloneService.Version;
            ArenaCommerceRuntimeV01.CopyRpgState(rpg, rpgClone);
            commerce.SchemaId = commerceClone.SchemaId; commerce.PlayerStateVersion = commerceClone.PlayerStateVersion; commerce.TransactionSequence = commerceClone.TransactionSequence;
            commerce.Services = commerceClone.Services; commerce.ReceiptHistory = commerceClone.ReceiptHistory; commerce.Negotiations = commerceClone.Negotiations;
            return Record(theftState, result);
        }
        /// <summary>
        /// Pickpocketing may yield a few gold or nothing. The difficulty comes from the city type,
        /// not the citizen.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 AttemptCitizenPickpocket(ArenaTheftStateV01 theftState, ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg,
            string transactionId, string citizenStableId, int cityTypeCode)
        {
            if (theftState.Receipts.TryGetValue(transactionId, out ArenaTheftTransactionReceiptV01 prior)) return prior;
            // Difficulty is 4 minus the city type code, so codes 0 to 3 give difficulties 4 down
            // to 1 (code 2 gives 2); any other code fails closed without a roll.
            int conversion = 4 - cityTypeCode;
            if (conversion < 1 || conversion > 4) return Record(theftState, Basic(transactionId, citizenStableId, ArenaTheftOutcomeKindV01.AuthorityUnresolvedFailClosed, "CITY_TYPE_DIFFICULTY_UNRESOLVED"));
            ArenaGlobalRpgStateV01 rpgClone = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(rpg));
            ArenaItemRuntimeStateV01 itemClone = items.Clone();
            var attempt = ArenaOriginalThievingRuntimeV01.Attempt(rpgClone, conversion);
            var result = FromAttempt(transactionId, citizenStableId, attempt, ArenaTheftOutcomeKindV01.PickpocketSuccess,
                ArenaTheftOutcomeKindV01.PickpocketFailedUnnoticed, ArenaTheftOutcomeKindV01.PickpocketFailedNoticed,
                "PICKPOCKET_SUCCESS_NOTHING_USEFUL", "PICKPOCKET_FAILED_UNNOTICED", "PICKPOCKET_FAILED_NOTICED");
            result.GoldBefore = rpg.Gold; result.GoldAfter = rpg.Gold;
            if (attempt.Success)
            {
                // A separate RNG is built from the clone's state and consumption count, so it
                // continues the sequence left by Attempt.
                var rpgRng = new ArenaRpgRngV01(rpgClone.RngState) { ConsumptionCount = rpgClone.RngConsumptionCount };
                // This draw decides whether gold is found; if NextUInt16 is uniform over its 65536
                // values, 20000 of them pass, about 30.5%.
                if (rpgRng.NextUInt16() < 20000)
                {
                    // Gold found is 1 plus NextBelow(4), so 1 to 4 when that returns 0 to 3.
                    int gold = 1 + rpgRng.NextBelow(4);
                    // Both totals are guarded, the RPG one as uint and the inventory one as int.
                    // Either would overflow, so the gold is refused and nothing is committed.
                    if (rpgClone.Gold > uint.MaxValue - gold || itemClone.Inventory.Gold > int.MaxValue - gold)
                    {
                        result.Outcome = ArenaTheftOutcomeKindV01.InvalidTarget;
                        result.ResultCode = "GOLD_LIMIT_EXCEEDED";
                        result.Committed = false;
                    }
                    else
                    {
                        // Gold is added to both the RPG state and the inventory so they stay
                        // equal, and the amount is put into the result code, e.g.
                        // PICKPOCKET_SUCCESS_GOLD_3.
                        rpgClone.Gold += (uint)gold; itemClone.Inventory.Gold += gold; result.GoldAfter = rpgClone.Gold;
                        result.ResultCode = "PICKPOCKET_SUCCESS_GOLD_" + gold.ToString(); result.Committed = true;
                    }
                }
                else result.Committed = true;
                // RNG state is written back on every successful roll, including the gold-limit
                // case, so those draws are never replayed.
                rpgClone.RngState = rpgRng.State; rpgClone.RngConsumptionCount = rpgRng.ConsumptionCount;
            }
            // Items are copied back only when committed. The RPG clone is passed back below either
            // way, so RNG use from any roll carries over.
            if (result.Committed) items.CopyFrom(itemClone);
            ArenaCommerceRuntimeV01.CopyRpgState(rpg, rpgClone);
            return Record(theftState, result);
        }
        /// <summary>
        /// Noticed only picks the outcome on failure. Committed follows Success, and methods that
        /// go on to do more work may override it.
        /// </summary>
        private static ArenaTheftTransactionReceiptV01 FromAttempt(string transactionId, string target, ArenaThievingAttemptV01 attempt,
            ArenaTheftOutcomeKindV01 success, ArenaTheftOutcomeKindV01 failureUnnoticed, ArenaTheftOutcomeKindV01 failureNoticed,
            string successCode, string failureUnnoticedCode, string failureNoticedCode) => new ArenaTheftTransactionReceiptV01
        {
            TransactionId = transactionId, TargetStableId = target,
            Outcome = attempt.Success ? success : attempt.Noticed ? failureNoticed : failureUnnoticed,
            ResultCode = attempt.Success ? successCode : attempt.Noticed ? failureNoticedCode : failureUnnoticedCode,
            Committed = attempt.Success, Noticed = attempt.Noticed, ChancePercent = attempt.ChancePercent,
            AttemptRoll = attempt.AttemptRoll, NoticeRoll = attempt.NoticeRoll
        };

        /// <summary>
        /// Used for rejections decided before any roll, so Committed, Noticed and the roll fields
        /// keep their defaults.
        /// </summary>
        private static ArenaTheftTransactionReceiptV01 Basic(string transactionId, string target, ArenaTheftOutcomeKindV01 outcome, string code) => new ArenaTheftTransactionReceiptV01
        { TransactionId = transactionId, TargetStableId = target, Outcome = outcome, ResultCode = code };
        /// <summary>
        /// Stores by transaction id, replacing any earlier entry. Every exit path of the theft
        /// methods ends here, so a later call with the same id returns this receipt.
        /// </summary>
        private static ArenaTheftTransactionReceiptV01 Record(ArenaTheftStateV01 state, ArenaTheftTransactionReceiptV01 receipt)
        { state.Receipts[receipt.TransactionId] = receipt; return receipt; }
    }

    /// <summary>One in-memory narrative lookup per source session; payloads stay on demand.</summary>
    public static class ArenaNarrativeContentProviderV01
    {
        /// <summary>
        /// Path of the narrative index relative to a content root; GetProvider builds its own full
        /// path to the same file name.
        /// </summary>
        public const string NarrativeIndexRelativePath = "manifests/ARENA_ON_DEMAND_NARRATIVE_INDEX_V01.json";
        public const string NarrativeIndexSchema = "ARENA_REBUILT_0_9_0_ON_DEMAND_NARRATIVE_INDEX_V01";
        public const string NarrativeIndexSha256 = "175767da774f1507f9981bf5c404febef3be5482287ffb76efbb6726d27d1fbd";
        /// <summary>
        /// Guards provider and activeIdentity so concurrent callers build at most one provider per
        /// session identity.
        /// </summary>
        private static readonly object Sync = new object();
        private static ArenaInProcessNarrativeRuntimeV01 provider;
        /// <summary>
        /// Starts empty. RequireActiveSession rejects a blank identity, so the first call always
        /// builds a provider.
        /// </summary>
        private static string activeIdentity = "";

        /// <summary>
        /// Every accessor goes through GetProvider, so each call re-checks the active session
        /// before any lookup.
        /// </summary>
        public static bool HasDescriptiveMap(string mapId) => GetProvider().HasDescriptiveMap(mapId);
        public static string RequireDescriptiveMap(string mapId) => GetProvider().RequireDescriptiveMap(mapId).ArtifactPath;
        public static string RequireSpeechSection(string sectionId) => GetProvider().RequireSpeechSection(sectionId).ArtifactPath;
        public static ArenaNarrativeSpeechClipProductV01 RequireSpeechClip(string clipName) => GetProvider().RequireSpeechClip(clipName);
        /// <summary>
        /// The synchronous load runs through the audio scheduler. Cancellation is checked before
        /// and after it, not during it.
        /// </summary>
        public static Task<ArenaNarrativeSpeechClipProductV01> RequireSpeechClipAsync(string clipName, CancellationToken cancellationToken) =>
            ArenaLazyAudioMaterializationSchedulerV01.Schedule(token =>
            {
                token.ThrowIfCancellationRequested();
                ArenaNarrativeSpeechClipProductV01 product = RequireSpeechClip(clipName);
                token.ThrowIfCancellationRequested();
                return product;
            }, cancellationToken);
        public static string RequireQuestCore() => GetProvider().RequireQuestCore().ArtifactPath;
        public static string RequireQuestRecord(string targetPath) => GetProvider().RequireQuestRecord(targetPath).ArtifactPath;

        private static ArenaInProcessNarrativeRuntimeV01 GetProvider()
        {
            // Checked outside the lock on every call, including when a cached provider is
            // returned.
            RequireActiveSession();
            lock (Sync)
            {
                string identity = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
                // Reused only while the session identity is unchanged, compared ordinally; a new
                // session gets a new provider.
                if (provider != null && string.Equals(activeIdentity, identity, StringComparison.Ordinal)) return provider;
                string runtimeRoot = Path.GetFullPath(AppContext.BaseDirectory);
                // Root is the app base directory, then Runtime/hydrator-runtime, then manifests,
                // each step resolved through ResolveOwnedPath.
                string root = ArenaRuntimeContentRootV01.ResolveOwnedPath(ArenaRuntimeContentRootV01.ResolveOwnedPath(runtimeRoot, "Runtime/hydrator-runtime"), "manifests");
                string onDemand = ArenaDirectSourceRuntimeV01.OnDemandCacheRoot;
                provider = new ArenaInProcessNarrativeRuntimeV01(
                    ArenaDirectSourceRuntimeV01.RuntimeContentService,
                    onDemand,
                    ArenaRuntimeContentRootV01.ResolveOwnedPath(root, "ARENA_ON_DEMAND_NARRATIVE_INDEX_V01.json"),
                    ArenaRuntimeContentRootV01.ResolveOwnedPath(root, "ARENA_DESCRIPTIVE_TEXT_BINDING_BLUEPRINT_V01.json"),
                    ArenaRuntimeContentRootV01.ResolveOwnedPath(root, "ARENA_QUEST_NARRATIVE_SOURCE_BLUEPRINT_V01.json"),
                    ArenaRuntimeContentRootV01.ResolveOwnedPath(root, "ARENA_NARRATIVE_SPEECH_TIMING_V01.json"),
                    ResolveMapAuthority);
                // The identity is updated only after the provider is built, so a failed
                // construction leaves the old identity in place.
                activeIdentity = identity;
                return provider;
            }
        }

        /// <summary>
        /// Passed to the provider as a callback. It turns a map package's trigger anchors and door
        /// ids into the narrative map authority, with door ids compared ordinally.
        /// </summary>
        private static ArenaNarrativeMapAuthorityV01 ResolveMapAuthority(string mapId)
        {
            ArenaNormalizedMapPackage package = ArenaDirectSourceRuntimeV01.RuntimeMapProvider.Require(mapId).Package;
            return new ArenaNarrativeMapAuthorityV01(package.Identity.MapId,
                package.TriggerAnchors.Select(value => new ArenaNarrativeMapAnchorAuthorityV01(value.AnchorId, value.LevelId, value.X, value.Y)).ToArray(),
                package.DoorDescriptors.Select(value => value.DoorId).ToHashSet(StringComparer.Ordinal));
        }

        private static void RequireActiveSession()
        {
            // Needs an active direct-source runtime with a non-blank external source root and
            // session identity, and the session must still verify as valid.
            if (!ArenaDirectSourceRuntimeV01.Active || string.IsNullOrWhiteSpace(ArenaDirectSourceRuntimeV01.ExternalSourceRoot) ||
                string.IsNullOrWhiteSpace(ArenaDirectSourceRuntimeV01.SourceSessionIdentity))
                throw new InvalidOperationException("NARRATIVE_CONTENT_SOURCE_SESSION_NOT_ACTIVE");
            ArenaDirectSourceRuntimeV01.RuntimeContentService.SourceSession.VerifyStillValid();
        }
    }
}
