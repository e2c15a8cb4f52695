/*
 * Routes the player's world interactions in the starting dungeon into the product runtimes: theft
 * attempts against the active shop, guild or inn service, raycast-driven interaction dispatch,
 * universal product routes (interaction, service, dialogue, quest, cinematic, campaign) and
 * bashing source-locked doors. The commerce and theft runtimes are built lazily, and only once the
 * product RPG state and engines are bound. Service routes stage every inventory and gold change on
 * a clone of the item runtime and copy it back to live state only after the product service record
 * commits. Theft and service paths finish by resynchronizing the product projection and reporting
 * their result code through Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Throws unless RPG state, registry and engines are bound. The `??=` means the runtime,
        /// and the class and race permission authority it captures, are built on the first call and
        /// then kept.
        /// </summary>
        private void EnsureCommerceRuntime()
        {
            if (productRpgState == null || productRegistry == null || productEngines == null)
                throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            // All service prices come from the fixed holiday runtime constants, expressed in
            // quarters.
            commerceRuntime ??= new ArenaCommerceRuntimeV01(
                itemCatalog,
                new ArenaDefinitionEquipmentPermissionAuthorityV01 { ClassId = productRpgState.ClassId.ToString(), RaceId = productRpgState.RaceId.ToString() },
                productRegistry,
                ArenaOriginalHolidayRuntimeV01.InnRoomPriceQuarters,
                ArenaOriginalHolidayRuntimeV01.TempleHealingPriceQuarters,
                ArenaOriginalHolidayRuntimeV01.TempleCurePriceQuarters,
                ArenaOriginalHolidayRuntimeV01.TempleDonationMinimumQuarters,
                ArenaOriginalHolidayRuntimeV01.GuildServicePriceQuarters,
                ArenaOriginalHolidayRuntimeV01.GuildStockPriceQuarters,
                ArenaOriginalHolidayRuntimeV01.EquipmentStockPriceQuarters,
                ArenaOriginalHolidayRuntimeV01.InnDrinkPriceQuarters);
        }
        /// <summary>
        /// Same lazy pattern as the commerce runtime, but theft needs no product registry. The
        /// permission authority is fixed from the class and race seen on the first call.
        /// </summary>
        private void EnsureTheftRuntime()
        {
            if (productRpgState == null || productEngines == null)
                throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            theftRuntime ??= new ArenaTheftRuntimeV01(
                itemCatalog,
                new ArenaDefinitionEquipmentPermissionAuthorityV01 { ClassId = productRpgState.ClassId.ToString(), RaceId = productRpgState.RaceId.ToString() });
        }
        /// <summary>
        /// Throws when no service is active. Only Shop and Guild services are stealable. Any other
        /// family gets an InvalidRequest receipt without touching the theft sequence or any state.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 AttemptActiveServiceStockTheft(string stockEntryId)
        {
            ArenaServiceInstanceStateV01 service = ActiveService ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED");
            switch (service.Family)
            {
                case ArenaServiceFamilyV01.Shop:
                case ArenaServiceFamilyV01.Guild:
                    EnsureTheftRuntime();
                    // The sequence is pre-incremented, so each attempt gets a distinct id within a
                    // session generation. For example, generation 7, sequence 2, service S and
                    // stock X give "SHOP_THEFT:7:3:S:X". Difficulty is the venue value floored at
                    // 1, so a venue value of 0 still yields 1. The expected versions tie the
                    // request to the player and service state seen now.
                    ArenaShopTheftRequestV01 request = new ArenaShopTheftRequestV01
                    {
                        TransactionId = $"SHOP_THEFT:{state.ItemRuntime.GameSessionGenerationId}:{++theftInteractionSequence}:{service.ServiceStableId}:{stockEntryId}",
                        ServiceStableId = service.ServiceStableId,
                        ServiceFamily = service.Family,
                        StockEntryId = stockEntryId,
                        Quantity = 1,
                        TargetDifficulty = Math.Max(1, (int)service.VenueValue),
                        ExpectedPlayerStateVersion = productEngines.Commerce.PlayerStateVersion,
                        ExpectedServiceStateVersion = service.Version
                    };
                    // Projection and vitals are refreshed whatever the outcome, before a noticed
                    // theft is handed to the guard response.
                    ArenaTheftTransactionReceiptV01 receipt = theftRuntime.AttemptShopTheft(productEngines.Theft, productEngines.Commerce, state.ItemRuntime, productRpgState, request);
                    SynchronizeProductProjection();
                    ProjectCanonicalVitalsToPlayable();
                    // SubmitNoticedTheft ignores repeated receipt ids, so the same noticed receipt
                    // can arm guards at most once.
                    if (receipt.Noticed) SubmitNoticedTheft(receipt.TransactionId);
                    Status = receipt.ResultCode;
                    return receipt;
                default:
                    return new ArenaTheftTransactionReceiptV01 { TransactionId = "SHOP_THEFT_UNSUPPORTED_SERVICE", Outcome = ArenaTheftOutcomeKindV01.InvalidRequest, ResultCode = "SHOP_STOCK_NOT_STEALABLE", TargetStableId = stockEntryId };
            }
        }
        /// <summary>
        /// Throws when no service is active. Non-inn services get an InvalidRequest receipt whose
        /// target is the service itself rather than a room.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 AttemptActiveInnRoomSneak(int roomIndex, ushort durationDays = 1, bool chooseRoomOnSuccess = false)
        {
            ArenaServiceInstanceStateV01 service = ActiveService ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED");
            if (service.Family != ArenaServiceFamilyV01.Inn)
                return new ArenaTheftTransactionReceiptV01 { TransactionId = "INN_ROOM_SNEAK_UNSUPPORTED_SERVICE", Outcome = ArenaTheftOutcomeKindV01.InvalidRequest, ResultCode = "INN_ROOM_SNEAK_NOT_AVAILABLE", TargetStableId = service.ServiceStableId };
            EnsureTheftRuntime();
            // The id shares the theft sequence with shop theft. WorldTime uses a checked cast, so
            // negative or oversized world minutes throw OverflowException instead of wrapping.
            ArenaInnRoomSneakRequestV01 request = new ArenaInnRoomSneakRequestV01
            {
                TransactionId = $"INN_ROOM_SNEAK:{state.ItemRuntime.GameSessionGenerationId}:{++theftInteractionSequence}:{service.ServiceStableId}:{roomIndex}",
                ServiceStableId = service.ServiceStableId,
                RoomIndex = roomIndex,
                ChooseRoomOnSuccess = chooseRoomOnSuccess,
                DurationDays = durationDays,
                WorldTime = checked((uint)state.RestCamp.WorldMinutes),
                TargetDifficulty = Math.Max(1, (int)service.VenueValue),
                ExpectedPlayerStateVersion = productEngines.Commerce.PlayerStateVersion,
                ExpectedServiceStateVersion = service.Version
            };
            // As with shop theft, projection and vitals are resynced before a noticed result arms
            // guards, and the result code becomes Status.
            ArenaTheftTransactionReceiptV01 receipt = theftRuntime.AttemptInnRoomSneak(productEngines.Theft, productEngines.Commerce, productRpgState, request);
            SynchronizeProductProjection();
            ProjectCanonicalVitalsToPlayable();
            if (receipt.Noticed) SubmitNoticedTheft(receipt.TransactionId);
            Status = receipt.ResultCode;
            return receipt;
        }
        /// <summary>
        /// Returns false for blank ids and for ids already recorded in the HashSet. A new id
        /// returns true even when guards are already responding. In that case it is only recorded,
        /// and the queue is re-armed only when no guard response actors are active.
        /// </summary>
        public bool SubmitNoticedTheft(string receiptId)
        {
            if (string.IsNullOrWhiteSpace(receiptId) || !noticedTheftGuardReceipts.Add(receiptId)) return false;
            if (SourceActiveGuardResponseActorCount() == 0)
            {
                // The guard origin is the player's current position converted from arena units to
                // cells.
                ArenaPoint2 playerPoint = PlayerPoint();
                guardOriginCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerPoint.X);
                guardOriginCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerPoint.Y);
                guardQueue = ArenaGuardResponseAuthorityV01.ArmQueue();
                guardResponseCallbackKind = GuardResponseCallbackKindV01.NoticedTheft;
            }
            return true;
        }
        /// <summary>
        /// Paralysis blocks every interaction before any raycast. The ray reaches 1.5 units and
        /// includes trigger colliders.
        /// </summary>
        public bool TryInteract()
        {
            if (PlayerActionsSuppressed)
            {
                Status = "YOU ARE PARALYZED";
                return false;
            }
            if (playerCamera == null) return false;
            Ray ray = new Ray(playerCamera.transform.position, playerCamera.transform.forward);
            if (!Physics.Raycast(ray, out RaycastHit hit, 1.5f, Physics.AllLayers, QueryTriggerInteraction.Collide))
                return false;
            // Checks run in priority order on the hit collider's parents: product route,
            // population interaction, actor, map transition, then door. The first component found
            // wins.
            ArenaUniversalProductRouteV02 productRoute = hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
            if (productRoute != null) return HandleUniversalProductRoute(productRoute);
            ArenaPopulationInteractionRuntime interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>();
            if (interaction != null) return HandleInteraction(interaction);
            ArenaPopulationActorRuntime actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
            if (actor != null) return InteractWithActor(actor);
            // A missing map generator only disables transitions and doors. Routes, interactions
            // and actors above are still handled.
            if (MapGenerator == null) return false;
            ArenaMapTransitionRuntimeV01 transition = hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
            if (transition != null)
            {
                // A transition needs the CharacterController above the camera. Without one, the
                // interaction fails.
                CharacterController controller = playerCamera.GetComponentInParent<CharacterController>();
                return controller != null && transition.TryActivateFromInteraction(controller);
            }
            // A door matches when the hit collider is the door collider itself or a child of its
            // transform.
            int doorIndex = Array.FindIndex(MapGenerator.DoorColliders,
                value => value == hit.collider || hit.collider.transform.IsChildOf(value.transform));
            if (doorIndex < 0) return false;
            return TryOpenDoorFromReview(doorIndex, playerCamera.transform.position);
        }

        /// <summary>
        /// Rejects null routes, routes without accepted source authority or a stable id, and calls
        /// made before the product state is bound.
        /// </summary>
        public bool HandleUniversalProductRoute(ArenaUniversalProductRouteV02 route)
        {
            if (route == null || !route.SourceAuthorityAccepted || string.IsNullOrWhiteSpace(route.StableId) || productEngines == null || productRpgState == null)
            {
                Status = "SOURCE AUTHORITY REQUIRED";
                return false;
            }
            // The id predicts the next item transaction sequence without incrementing it. With
            // sequence 4, the suffix is ":5", so repeated routes before a commit reuse the same
            // id.
            string transactionId = $"ROUTE:{state.ItemRuntime.GameSessionGenerationId}:{route.StableId}:{state.ItemRuntime.TransactionSequence + 1}";
            switch (route.RouteKind)
            {
                case ArenaUniversalProductRouteKindV02.Interaction:
                    // A non-negative spell effect id means the route needs magic, which this path
                    // refuses. Negative ids mean no requirement.
                    if (route.RequiredWorldSpellEffectId >= 0)
                    {
                        Status = "MAGIC IS REQUIRED";
                        return false;
                    }
                    // The state transition is keyed by the current map generation and must match
                    // the expected state. Any mismatch reports "NOTHING HAPPENS".
                    if (!ArenaUniversalInteractionRuntimeV01.Transition(productEngines, route.StableId, route.InteractionKind, state.ItemRuntime.MapGenerationId, route.ExpectedState, route.DestinationState))
                    {
                        Status = "NOTHING HAPPENS";
                        return false;
                    }
                    // Damage is applied only after the transition has committed. Status shows
                    // either the damage dealt or the damage runtime's code.
                    if (route.EnvironmentalDamage > 0)
                    {
                        ArenaEnvironmentalDamageResultV02 damage = ArenaEnvironmentalDamageProductRuntimeV02.Apply(productRpgState, route.EnvironmentalDamage);
                        ProjectCanonicalVitalsToPlayable();
                        Status = damage.Committed ? $"YOU SUFFER {damage.DamageApplied} DAMAGE" : damage.Code;
                    }
                    else Status = route.DestinationState;
                    return true;
                case ArenaUniversalProductRouteKindV02.Service:
                    return ExecuteProductServiceRoute(route, transactionId);
                case ArenaUniversalProductRouteKindV02.Dialogue:
                    // Dialogue routes need a variable id. The variable's current value after the
                    // set becomes Status, whether or not it committed.
                    if (string.IsNullOrWhiteSpace(route.DialogueVariableId))
                    {
                        Status = "DIALOGUE AUTHORITY REQUIRED";
                        return false;
                    }
                    ArenaDialogueTransitionV01 dialogue = ArenaDialogueStateRuntimeV01.Set(productEngines, transactionId, route.DialogueVariableId, route.DialogueValue);
                    Status = dialogue.CurrentValue;
                    return dialogue.Committed;
                case ArenaUniversalProductRouteKindV02.Quest:
                    // Quest and campaign routes both report the runtime code and return its
                    // committed flag.
                    ArenaQuestTransitionResultV01 quest = ArenaQuestStateRuntimeV01.Transition(productEngines, route.QuestId, route.QuestExpectedState, route.QuestDestinationState);
                    Status = quest.Code;
                    return quest.Committed;
                case ArenaUniversalProductRouteKindV02.Cinematic:
                    // A false result from Enqueue is reported as the event already being queued.
                    bool queued = ArenaCinematicQueueRuntimeV01.Enqueue(productEngines, new ArenaCinematicQueueEntryV01
                    {
                        EventId = route.CinematicEventId,
                        TriggerId = route.StableId,
                        GameSessionGenerationId = state.ItemRuntime.GameSessionGenerationId,
                        CharacterGenerationId = state.ItemRuntime.CharacterGenerationId,
                        PostAction = route.CinematicPostAction
                    });
                    Status = queued ? "CINEMATIC EVENT QUEUED" : "CINEMATIC EVENT ALREADY QUEUED";
                    return queued;
                case ArenaUniversalProductRouteKindV02.Campaign:
                    ArenaCampaignTransitionResultV02 campaign = ArenaCampaignStateRuntimeV02.Transition(productEngines, route.CampaignStateId, route.CampaignExpectedState, route.CampaignDestinationState);
                    Status = campaign.Code;
                    return campaign.Committed;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Negative prices and unbound product state are rejected before any staging.
        /// </summary>
        private bool ExecuteProductServiceRoute(ArenaUniversalProductRouteV02 route, string transactionId)
        {
            if (route.ServicePrice < 0 || productEngines == null || productRpgState == null)
            {
                Status = "SERVICE AUTHORITY REQUIRED";
                return false;
            }
            // Repair and spellcraft need the target item present in both the RPG item list and the
            // item runtime inventory, under the same id.
            if (route.ServiceKind == ArenaUniversalServiceKindV01.Repair ||
                route.ServiceKind == ArenaUniversalServiceKindV01.Spellcraft)
            {
                ArenaRpgItemStateV01? target = productRpgState.Items.FirstOrDefault(item => item.StableInstanceId == route.ServiceTargetItemInstanceId);
                ArenaItemInstanceV01? ownedTarget = state.ItemRuntime.Inventory.Items.FirstOrDefault(item => item.ItemInstanceId == route.ServiceTargetItemInstanceId);
                if (target == null || ownedTarget == null)
                {
                    Status = "SELECT AN ITEM";
                    return false;
                }
            }
            // The price is already known to be non-negative, so this cast cannot fail.
            uint price = checked((uint)route.ServicePrice);
            // Every change below goes to this clone. Any early return leaves live inventory and
            // gold untouched. Gold is seeded from the RPG state, and the checked cast throws above
            // int.MaxValue.
            ArenaItemRuntimeStateV01 checkpoint = state.ItemRuntime.Clone();
            checkpoint.Inventory.Gold = checked((int)productRpgState.Gold);
            // A fresh transaction runtime is built per call, using the current class and race for
            // equipment permission.
            ArenaInventoryTransactionRuntimeV01 items = new ArenaInventoryTransactionRuntimeV01(
                itemCatalog,
                new ArenaDefinitionEquipmentPermissionAuthorityV01 { ClassId = productRpgState.ClassId.ToString(), RaceId = productRpgState.RaceId.ToString() });
            // Pawn removes the item from the checkpoint, then credits the price. SingleOrDefault
            // throws if two items share the id.
            if (route.ServiceKind == ArenaUniversalServiceKindV01.Pawn)
            {
                ArenaItemInstanceV01? soldItem = checkpoint.Inventory.Items.SingleOrDefault(item => item.ItemInstanceId == route.ServiceTargetItemInstanceId);
                if (soldItem == null)
                {
                    Status = "SELECT AN ITEM TO SELL";
                    return false;
                }
                // The quantity removed is the route quantity floored at 1, so 0 sells one unit.
                ArenaItemTransactionResultV01 removeStock = items.Execute(
                    checkpoint,
                    new ArenaItemTransactionRequestV01
                    {
                        TransactionId = transactionId + ":ITEM",
                        Kind = ArenaItemTransactionKindV01.Remove,
                        ItemInstanceId = soldItem.ItemInstanceId,
                        Amount = Math.Max(1, route.ServiceQuantity)
                    });
                if (!removeStock.Committed)
                {
                    Status = removeStock.Code;
                    return false;
                }
                // The credit runs only after a committed removal. A failed credit returns with the
                // removal discarded along with the checkpoint.
                ArenaItemTransactionResultV01 credit = items.Execute(
                    checkpoint,
                    new ArenaItemTransactionRequestV01
                    {
                        TransactionId = transactionId + ":GOLD",
                        Kind = ArenaItemTransactionKindV01.CommerceGoldCredit,
                        Amount = route.ServicePrice
                    });
                if (!credit.Committed)
                {
                    Status = credit.Code;
                    return false;
                }
            }
            else
            {
                // Purchases without an item definition id, such as healing or room rent, skip
                // straight to the gold debit.
                if (!string.IsNullOrWhiteSpace(route.ServiceItemDefinitionId))
                {
                    ArenaItemDefinitionV01 itemDefinition;
                    try
                    {
                        // An unknown definition surfaces from Require as InvalidOperationException
                        // and is turned into a status message.
                        itemDefinition = itemCatalog.Require(route.ServiceItemDefinitionId);
                    }
                    catch (InvalidOperationException)
                    {
                        Status = "SERVICE ITEM AUTHORITY REQUIRED";
                        return false;
                    }
                    // Purchased inventory items are new runtime instances.
                    ArenaItemTransactionResultV01 add = items.Execute(
                        checkpoint,
                        new ArenaItemTransactionRequestV01
                        {
                            TransactionId = transactionId + ":ITEM",
                            Kind = ArenaItemTransactionKindV01.Add,
                            Item = new ArenaItemInstanceV01
                            {
                                ItemInstanceId = transactionId + ":PURCHASE",
                                ItemDefinitionId = itemDefinition.ItemDefinitionId,
                                Quantity = Math.Max(1, route.ServiceQuantity),
                                CurrentCondition = itemDefinition.ConditionMaximum,
                                MaximumCondition = itemDefinition.ConditionMaximum,
                                CurrentCharges = itemDefinition.MaximumCharges,
                                MaximumCharges = itemDefinition.MaximumCharges
                            }
                        });
                    if (!add.Committed)
                    {
                        Status = add.Code;
                        return false;
                    }
                }
                // The debit is always attempted. For a price of 0, a failed debit is ignored, so
                // free services still proceed.
                ArenaItemTransactionResultV01 debit = items.Execute(
                    checkpoint,
                    new ArenaItemTransactionRequestV01
                    {
                        TransactionId = transactionId + ":GOLD",
                        Kind = ArenaItemTransactionKindV01.CommerceGoldDebit,
                        Amount = route.ServicePrice
                    });
                if (route.ServicePrice != 0 && !debit.Committed)
                {
                    Status = debit.Code;
                    return false;
                }
            }
            // The product service record decides the final gold. It receives the pre-transaction
            // RPG gold and returns GoldAfter, which overrides whatever the checkpoint computed.
            ArenaUniversalServiceTransactionV01 record =
                route.ServiceKind == ArenaUniversalServiceKindV01.Pawn
                    ? ArenaUniversalServiceRuntimeV01.Credit(
                        productEngines, transactionId, route.StableId,
                        price, productRpgState.Gold,
                        state.ItemRuntime.GameSessionGenerationId)
                    : ArenaUniversalServiceRuntimeV01.Purchase(
                        productEngines, transactionId, route.StableId,
                        route.ServiceKind, price, productRpgState.Gold,
                        state.ItemRuntime.GameSessionGenerationId);
            // A rejected record discards the staged checkpoint, so items removed or added above
            // never reach live state.
            if (!record.Committed)
            {
                Status = record.ResultCode;
                return false;
            }
            // Commit order: gold from the record goes into the checkpoint, the checkpoint replaces
            // the live item runtime, then RPG gold is set to match.
            checkpoint.Inventory.Gold = checked((int)record.GoldAfter);
            state.ItemRuntime.CopyFrom(checkpoint);
            productRpgState.Gold = record.GoldAfter;
            if (route.ServiceRestoresHealth)
            {
                // Health goes to the derived maximum and is mirrored to the playable player.
                productRpgState.Health = productRpgState.Derived.MaximumHealth;
                state.Player.Health = productRpgState.Health;
            }
            if (route.ServiceCuresActiveEffects)
            {
                // Curing also lifts silence, not just the listed active effects.
                productRpgState.ActiveEffects.Clear();
                productRpgState.Silenced = false;
            }
            // The expiry is stored as a string of world minutes. For example, 600 plus a duration
            // of 480 stores "1080". The checked add throws on overflow.
            if (route.ServiceKind == ArenaUniversalServiceKindV01.RentInnRoom && route.InnRoomDurationMinutes > 0)
                productEngines.ProductRouteStates["INN_ROOM_EXPIRES_AT"] = checked(state.RestCamp.WorldMinutes + route.InnRoomDurationMinutes).ToString();
            // Targets were verified before the transaction, so a missing item here throws instead
            // of returning a status.
            if (route.ServiceKind == ArenaUniversalServiceKindV01.Repair || route.ServiceKind == ArenaUniversalServiceKindV01.Spellcraft)
            {
                ArenaRpgItemStateV01 rpgItem = productRpgState.Items.SingleOrDefault(item => item.StableInstanceId == route.ServiceTargetItemInstanceId)
                    ?? throw new InvalidOperationException("SERVICE_TARGET_ITEM_DISAPPEARED");
                ArenaItemInstanceV01 ownedItem = state.ItemRuntime.Inventory.Items.SingleOrDefault(item => item.ItemInstanceId == route.ServiceTargetItemInstanceId)
                    ?? throw new InvalidOperationException("SERVICE_TARGET_ITEM_DISAPPEARED");
                if (route.ServiceKind == ArenaUniversalServiceKindV01.Repair)
                {
                    // Repair restores both representations to their own maximum condition.
                    ArenaEquipmentRuntimeV01.RepairItem(rpgItem, rpgItem.MaximumCondition);
                    ownedItem.CurrentCondition = ownedItem.MaximumCondition;
                }
                else
                {
                    // Recharge uses the item runtime's maximum charges clamped into ushort range,
                    // so 70000 becomes 65535. Without a maximum, the RPG item's current charges
                    // are reused.
                    ushort charges = ownedItem.MaximumCharges.HasValue
                        ? checked((ushort)Math.Clamp(ownedItem.MaximumCharges.Value, 0, ushort.MaxValue))
                        : rpgItem.Charges;
                    ArenaEquipmentRuntimeV01.RechargeItem(rpgItem, charges);
                    ownedItem.CurrentCharges = ownedItem.MaximumCharges;
                }
            }
            // The spellmaker route id is stored for later lookup under a fixed key.
            if (route.ServiceKind == ArenaUniversalServiceKindV01.Spellmaker)
                productEngines.ProductRouteStates["SPELLMAKER_ROUTE"] = route.StableId;
            // Projection is refreshed only on the committed path. Every early return above skips
            // it.
            SynchronizeProductProjection();
            Status = record.ResultCode;
            return true;
        }
        /// <summary>
        /// Uses a 0.12-radius sphere cast reaching 1.6 units that ignores triggers, unlike the
        /// plain interaction ray. It returns true whenever an eligible door is struck, even if it
        /// stays shut.
        /// </summary>
        private bool TryBashSourceLockedDoorAtImpact()
        {
            if (MapGenerator == null || playerCamera == null || !Physics.SphereCast(
                    playerCamera.transform.position, 0.12f, playerCamera.transform.forward,
                    out RaycastHit hit, 1.6f, Physics.AllLayers,
                    QueryTriggerInteraction.Ignore))
                return false;
            int index = Array.FindIndex(MapGenerator.DoorColliders,
                value => value == hit.collider || hit.collider.transform.IsChildOf(value.transform));
            // The hit collider must also map to an entry in DoorIds. Otherwise, no saved door
            // state can be looked up.
            if (index < 0 || index >= MapGenerator.DoorIds.Length) return false;
            string doorId = MapGenerator.DoorIds[index];
            ArenaDoorStateV01 saveDoor = state.Doors.FirstOrDefault(value => value.StableDoorId == doorId);
            // Only saved doors marked source-bash eligible respond. Other doors fall through as no
            // bash.
            if (saveDoor == null || !saveDoor.SourceBashEligible) return false;
            // Damage is min plus a roll modulo the range, plus the modifier, floored at 1. With
            // min 2, max 8, roll 13 and modifier 0, that is 2 + 1 + 0 = 3.
            int damage = Math.Max(1, checked(playerAttack.DamageMinimumInclusive
                + rng.NextUInt16() % (playerAttack.DamageMaximumExclusive - playerAttack.DamageMinimumInclusive)
                + playerAttack.EffectiveDamageModifier));
            // Unarmed bashes may recoil for 1 damage on a 0–99 roll, mirrored to RPG health. Armed
            // bashes wear the equipped weapon by the damage dealt.
            if (string.Equals(playerAttack.WeaponDefinitionId, "UNARMED", StringComparison.Ordinal))
            {
                if (ArenaOriginalStaticDoorBashRuntimeV01.ShouldApplyUnarmedRecoil(rng.NextUInt16() % 100))
                {
                    state.ApplyPlayerDamage(1);
                    if (productRpgState != null) productRpgState.Health = state.Player.Health;
                }
            }
            else
            {
                CommitEquippedWeaponConditionLoss(damage);
            }
            // A third independent 0–99 roll, together with encoded strength and damage, decides
            // whether the lock breaks.
            bool opened = saveDoor.TryBashSourceLock(CurrentStrengthEncoded, damage, rng.NextUInt16() % 100).Opened;
            if (opened)
            {
                // The door opens away from the camera position, and its source word is recorded
                // before the audio event fires.
                MapGenerator.SetDoorOpenFromPosition(index, true, playerCamera.transform.position);
                LastOpenedDoorSourceWord = RequireActiveDoorSourceWord(doorId);
                Status = "DOOR OPEN";
                DoorAudioEventHandler?.Invoke(Status);
            }
            return true;
        }
    }
}
