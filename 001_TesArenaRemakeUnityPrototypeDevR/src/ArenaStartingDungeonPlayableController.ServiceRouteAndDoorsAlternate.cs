/*
 * Runs paid services, door opening, lockpicking and corpse searches for the playable dungeon
 * controller against the product RPG state and the item runtime. A service works on a clone of the
 * item runtime. The clone goes through inventory item and gold steps, then the universal service
 * runtime commits. Only after that is the clone copied back and health, cures, inn, repair,
 * recharge and spellmaker effects applied. Door actions map a generated door index to its stable
 * door state, let a pending door spell claim the door first, and on opening update the generated
 * map and record the door's source word. Lockpick attempts build transaction ids from a shared
 * sequence counter, report noticed thefts and resynchronise the product projection.
 */
using System;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Returns true only after the universal service runtime commits. Every earlier failure
        /// sets Status and returns false with state.ItemRuntime unchanged, because all item and
        /// gold steps run on a clone that is simply dropped.
        /// </summary>
        private bool ExecuteProductServiceRoute(
            ArenaUniversalProductRouteV02 route,
            string transactionId)
        {
            if (route.ServicePrice < 0 || productEngines == null || productRpgState == null)
            {
                Status = "SERVICE AUTHORITY REQUIRED";
                return false;
            }
            // Repair and recharge need the target instance in both the RPG item list and the
            // inventory. This is checked here, before any gold or item step runs.
            if (route.ServiceKind is ArenaUniversalServiceKindV01.RepairItem or ArenaUniversalServiceKindV01.RechargeMagicItem
                && (productRpgState.Items.All(candidate => candidate.StableInstanceId != route.ServiceTargetItemInstanceId)
                    || state.ItemRuntime.Inventory.Items.All(candidate => candidate.ItemInstanceId != route.ServiceTargetItemInstanceId)))
            {
                Status = "SELECT AN ITEM";
                return false;
            }
            // Negative prices were rejected above, so this checked cast only ever sees zero or a
            // positive price.
            uint amount = checked((uint)route.ServicePrice);
            // The clone's gold is seeded from the RPG gold so inventory rules see the same purse.
            // The checked cast throws OverflowException if that gold exceeds int.MaxValue.
            ArenaItemRuntimeStateV01 item = state.ItemRuntime.Clone();
            item.Inventory.Gold = checked((int)productRpgState.Gold);
            // Equip permission is derived from the character's class and race ids, so catalogue
            // items the character may not use can be refused by the transaction runtime.
            var inventoryTransactions = new ArenaInventoryTransactionRuntimeV01(
                itemCatalog,
                new ArenaDefinitionEquipmentPermissionAuthorityV01
                {
                    ClassId = productRpgState.ClassId.ToString(),
                    RaceId = productRpgState.RaceId.ToString()
                });
            ArenaUniversalServiceTransactionV01 productService;
            if (route.ServiceKind == ArenaUniversalServiceKindV01.SellItem)
            {
                // SingleOrDefault returns null when the id is absent and throws if two inventory
                // entries share the id.
                ArenaItemInstanceV01? selected = item.Inventory.Items.SingleOrDefault(candidate => candidate.ItemInstanceId == route.ServiceTargetItemInstanceId);
                if (selected is null)
                {
                    Status = "SELECT AN ITEM TO SELL";
                    return false;
                }
                // The ":ITEM" and ":GOLD" suffixes keep the two inventory steps of one service
                // distinct. Quantity is at least 1, so a route quantity of 0 or -3 sells one unit.
                ArenaItemTransactionResultV01 moved = inventoryTransactions.Execute(item, new ArenaItemTransactionRequestV01
                {
                    TransactionId = transactionId + ":ITEM",
                    Kind = ArenaItemTransactionKindV01.Sell,
                    ItemInstanceId = selected.ItemInstanceId,
                    Amount = System.Math.Max(1, route.ServiceQuantity)
                });
                if (!moved.Committed)
                {
                    Status = moved.Code;
                    return false;
                }
                ArenaItemTransactionResultV01 paid = inventoryTransactions.Execute(item, new ArenaItemTransactionRequestV01
                {
                    TransactionId = transactionId + ":GOLD",
                    Kind = ArenaItemTransactionKindV01.CreditMerchantOffer,
                    Amount = route.ServicePrice
                });
                if (!paid.Committed)
                {
                    Status = paid.Code;
                    return false;
                }
                // Credit receives the RPG gold from before the sale. Its GoldAfter later
                // overwrites the gold in the clone, so the merchant credit above only matters for
                // committing.
                productService = ArenaUniversalServiceRuntimeV01.Credit(
                    productEngines,
                    transactionId,
                    route.StableId,
                    amount,
                    productRpgState.Gold,
                    state.ItemRuntime.GameSessionGenerationId);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(route.ServiceItemDefinitionId))
                {
                    ArenaItemDefinitionV01 catalogueItem;
                    try
                    {
                        // An unknown definition id makes Require throw InvalidOperationException.
                        // That is turned into a status message instead of escaping.
                        catalogueItem = itemCatalog.Require(route.ServiceItemDefinitionId);
                    }
                    catch (InvalidOperationException)
                    {
                        Status = "SERVICE ITEM AUTHORITY REQUIRED";
                        return false;
                    }
                    // The bought instance gets a transaction-derived id and starts at full
                    // catalogue condition and charges.
                    ArenaItemTransactionResultV01 moved = inventoryTransactions.Execute(item, new ArenaItemTransactionRequestV01
                    {
                        TransactionId = transactionId + ":ITEM",
                        Kind = ArenaItemTransactionKindV01.Purchase,
                        Item = new ArenaItemInstanceV01
                        {
                            ItemInstanceId = transactionId + ":PURCHASE",
                            ItemDefinitionId = catalogueItem.ItemDefinitionId,
                            Quantity = System.Math.Max(1, route.ServiceQuantity),
                            CurrentCondition = catalogueItem.ConditionMaximum,
                            MaximumCondition = catalogueItem.ConditionMaximum,
                            CurrentCharges = catalogueItem.MaximumCharges,
                            MaximumCharges = catalogueItem.MaximumCharges
                        }
                    });
                    if (!moved.Committed)
                    {
                        Status = moved.Code;
                        return false;
                    }
                }
                ArenaItemTransactionResultV01 paid = inventoryTransactions.Execute(item, new ArenaItemTransactionRequestV01
                {
                    TransactionId = transactionId + ":GOLD",
                    // A concrete catalogue price may be free; the Ordered route still owns its requirement and
                    // its atomic commit, so it is distinct from guessing a service fee absent from data.
                    Kind = ArenaItemTransactionKindV01.PurchaseCatalogueService,
                    Amount = route.ServicePrice
                });
                // A zero-price service goes ahead even when the gold step does not commit. Any
                // nonzero price must commit.
                if (route.ServicePrice != 0 && !paid.Committed)
                {
                    Status = paid.Code;
                    return false;
                }
                productService = ArenaUniversalServiceRuntimeV01.Purchase(
                    productEngines,
                    transactionId,
                    route.StableId,
                    route.ServiceKind,
                    amount,
                    productRpgState.Gold,
                    state.ItemRuntime.GameSessionGenerationId);
            }
            // A refused service returns here, still before the clone is copied back, so no item,
            // gold or effect change survives.
            if (!productService.Committed)
            {
                Status = productService.ResultCode;
                return false;
            }
            // GoldAfter is written into the clone before CopyFrom so the inventory gold and the
            // RPG gold end equal.
            item.Inventory.Gold = checked((int)productService.GoldAfter);
            state.ItemRuntime.CopyFrom(item);
            productRpgState.Gold = productService.GoldAfter;
            if (route.ServiceRestoresHealth)
            {
                productRpgState.Health = productRpgState.Derived.MaximumHealth;
                state.Player.Health = productRpgState.Health;
            }
            if (route.ServiceCuresActiveEffects)
            {
                productRpgState.ActiveEffects.Clear();
                productRpgState.Silenced = false;
            }
            // The expiry is stored as a string of world minutes, e.g. WorldMinutes 600 with a
            // 480-minute room stores "1080".
            if (route.ServiceKind == ArenaUniversalServiceKindV01.InnRoom && route.InnRoomDurationMinutes > 0)
                productEngines.ProductRouteStates["INN_ROOM_EXPIRES_AT"] =
                    checked(state.RestCamp.WorldMinutes + route.InnRoomDurationMinutes).ToString();
            if (route.ServiceKind is ArenaUniversalServiceKindV01.RepairItem or ArenaUniversalServiceKindV01.RechargeMagicItem)
            {
                // The target is looked up again on the live state after CopyFrom. It was checked
                // at the start, so a miss here is treated as an invariant break and throws.
                ArenaRpgItemStateV01? rpgItem = productRpgState.Items.SingleOrDefault(candidate => candidate.StableInstanceId == route.ServiceTargetItemInstanceId);
                ArenaItemInstanceV01? inventoryItem = state.ItemRuntime.Inventory.Items.SingleOrDefault(candidate => candidate.ItemInstanceId == route.ServiceTargetItemInstanceId);
                if (rpgItem is null || inventoryItem is null)
                    throw new InvalidOperationException("SERVICE_TARGET_ITEM_DISAPPEARED");
                if (route.ServiceKind == ArenaUniversalServiceKindV01.RepairItem)
                {
                    ArenaEquipmentRuntimeV01.RepairItem(rpgItem, rpgItem.MaximumCondition);
                    inventoryItem.CurrentCondition = inventoryItem.MaximumCondition;
                }
                else
                {
                    // The RPG item is recharged to the inventory maximum, or to its own current
                    // charges when that maximum is null. The value is clamped to 0..65535, e.g.
                    // null with Charges 12 recharges to 12.
                    ArenaEquipmentRuntimeV01.RechargeItem(
                        rpgItem,
                        checked((ushort)Math.Clamp(inventoryItem.MaximumCharges ?? rpgItem.Charges, 0, ushort.MaxValue)));
                    inventoryItem.CurrentCharges = inventoryItem.MaximumCharges;
                }
            }
            if (route.ServiceKind == ArenaUniversalServiceKindV01.SpellmakerSession)
            {
                productEngines.ProductRouteStates["SPELLMAKER_ROUTE"] = route.StableId;
            }
            // The product projection is refreshed only after every state change, so the view
            // reflects the committed service.
            SynchronizeProductProjection();
            Status = productService.ResultCode;
            return true;
        }

        /// <summary>
        /// Returns true when the door's state changed. A pending door spell gets the door before a
        /// normal open attempt.
        /// </summary>
        public bool TryOpenDoorFromReview(int doorIndex, Vector3 openerPosition)
        {
            if (MapGenerator == null || doorIndex < 0 || doorIndex >= MapGenerator.DoorIds.Length) return false;
            // Cleared up front so a failed attempt never leaves the previous door's source word
            // behind.
            LastOpenedDoorSourceWord = "";
            string doorId = MapGenerator.DoorIds[doorIndex];
            // First throws if the generated door id has no matching door state.
            ArenaDoorStateV01 door = state.Doors.First(value => value.StableDoorId == doorId);
            if (productRpgState?.HasPendingDoorSpell == true)
            {
                ArenaDoorMagicResultV01 magicResult =
                    ArenaDoorMagicRuntimeV01.SelectDoor(productRpgState, door);
                // If the spell runtime handles the door, the method returns its Changed flag and
                // never tries a normal or key open.
                if (magicResult.Handled)
                {
                    if (magicResult.Changed)
                        MapGenerator.SetDoorOpenFromPosition(doorIndex, door.Open, openerPosition);
                    if (magicResult.Opened) LastOpenedDoorSourceWord =
                        RequireActiveDoorSourceWord(doorId);
                    ProjectCanonicalVitalsToPlayable();
                    Status = magicResult.Code;
                    return magicResult.Changed;
                }
            }
            // Normal opening uses the player state; RequiredKeyId on the outcome says whether a
            // key was used.
            ArenaDoorOpenOutcomeV01 outcome = door.TryOpenWithOutcome(state.Player);
            if (!outcome.Opened)
            {
                Status = DoorFailureStatus(outcome);
                return false;
            }
            MapGenerator.SetDoorOpenFromPosition(doorIndex, true, openerPosition);
            LastOpenedDoorSourceWord = RequireActiveDoorSourceWord(doorId);
            Status = outcome.RequiredKeyId.HasValue ? "KEY ACCEPTED — DOOR OPEN" : "DOOR OPEN";
            return true;
        }


        /// <summary>Cancel a pending Door Magic offer.</summary>
        public bool CancelPendingDoorSpell()
        {
            // Vitals are projected again after a successful cancel so the playable view matches
            // the RPG state.
            if (productRpgState == null || !ArenaDoorMagicRuntimeV01.Cancel(productRpgState)) return false;
            ProjectCanonicalVitalsToPlayable();
            Status = "DOOR_SPELL_CANCELLED"; return true;
        }

        /// <summary>Attempt the Ordered player Lockpicking action at a concrete generated door.</summary>
        public ArenaTheftTransactionReceiptV01 TryLockpickDoorFromReview(int doorIndex, Vector3 openerPosition)
        {
            // An invalid index or missing runtime gives an InvalidTarget receipt instead of
            // throwing, and nothing is counted.
            if (MapGenerator == null || productEngines == null || productRpgState == null
                || doorIndex < 0 || doorIndex >= MapGenerator.DoorIds.Length)
                return new ArenaTheftTransactionReceiptV01
                {
                    TransactionId = "LOCKPICK_INVALID_TARGET",
                    Outcome = ArenaTheftOutcomeKindV01.InvalidTarget,
                    ResultCode = "INVALID_TARGET"
                };
            LastOpenedDoorSourceWord = "";
            string doorId = MapGenerator.DoorIds[doorIndex];
            ArenaDoorStateV01 door = state.Doors.First(value => value.StableDoorId == doorId);
            EnsureTheftRuntime();
            // The counter is incremented before use, so the first attempt in a session uses
            // sequence 1, e.g. "LOCKPICK:<generation>:1:<map>:<door>".
            string transaction = "LOCKPICK:" + state.ItemRuntime.GameSessionGenerationId + ":"
                + (++theftInteractionSequence) + ":" + activeMapId + ":" + doorId;
            ArenaTheftTransactionReceiptV01 receipt = theftRuntime.AttemptDoorLock(
                productEngines.Theft, productRpgState, transaction, activeMapId, door);
            if (receipt.Outcome == ArenaTheftOutcomeKindV01.Success)
            {
                // A successful pick must leave the door openable through the normal path;
                // otherwise it throws rather than showing an open door that is still locked.
                if (!door.TryOpenWithOutcome(state.Player).Opened)
                    throw new InvalidOperationException("LOCKPICK_SUCCESS_DID_NOT_OPEN_DOOR");
                MapGenerator.SetDoorOpenFromPosition(doorIndex, true, openerPosition);
                LastOpenedDoorSourceWord = RequireActiveDoorSourceWord(doorId);
            }
            // A noticed attempt is reported whether or not the pick succeeded.
            if (receipt.Noticed) SubmitNoticedTheft(receipt.TransactionId);
            SynchronizeProductProjection();
            Status = receipt.Outcome == ArenaTheftOutcomeKindV01.Success
                ? receipt.ResultCode + " — DOOR OPEN" : receipt.ResultCode;
            return receipt;
        }

        /// <summary>
        /// Finds the loaded package's descriptor for this door on the active level by ordinal
        /// match. It throws when there is no package, when there are zero or several matches, or
        /// when the source word is blank.
        /// </summary>
        string RequireActiveDoorSourceWord(string doorId)
        {
            ArenaNormalizedMapPackage package = MapGenerator?.LoadedPackage
                ?? throw new InvalidOperationException("ACTIVE_DOOR_AUDIO_PACKAGE_REQUIRED");
            string sourceWord = package.DoorDescriptors.Single(value =>
                string.Equals(value.DoorId, doorId, StringComparison.Ordinal)
                && string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal)).OriginalSourceWord;
            if (string.IsNullOrWhiteSpace(sourceWord))
                throw new InvalidOperationException("ACTIVE_DOOR_AUDIO_SOURCE_WORD_REQUIRED:" + doorId);
            return sourceWord;
        }

        /// <summary>Apply the Ordered one-time lock-spec draw only when the actual command authority
        /// can attempt that later building lock.</summary>
        public void ObserveOrdinaryLockedBuilding(ArenaMapTransitionRuntimeV01 transition)
        {
            // Unlike the lockpick methods, this throws when the transition is not a live,
            // lockpickable building transition at the current world minute. The lock draw then
            // happens only where an attempt is possible.
            if (transition == null || productRpgState == null || MapGenerator == null
                || transition.BuildingAccess == null
                || !ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(
                    transition.BuildingAccess, canonicalWorldMinutes)
                || !MapGenerator.TransitionRuntimes.Contains(transition))
                throw new InvalidOperationException("BUILDING_LOCK_OBSERVATION_AUTHORITY_REQUIRED");
            ArenaOriginalThievingRuntimeV01.RollBuildingLockDifficulty(productRpgState);
            SynchronizeProductProjection();
        }

        /// <summary>
        /// Attempts a building lock through the theft runtime and returns its receipt. Nothing is
        /// opened here; the caller acts on the outcome.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 TryLockpickBuildingTransition(ArenaMapTransitionRuntimeV01 transition)
        {
            if (transition == null || MapGenerator == null || productEngines == null || productRpgState == null
                || transition.BuildingAccess == null
                || !MapGenerator.TransitionRuntimes.Contains(transition))
                return new ArenaTheftTransactionReceiptV01
                {
                    TransactionId = "BUILDING_LOCKPICK_INVALID_TARGET",
                    Outcome = ArenaTheftOutcomeKindV01.InvalidTarget,
                    ResultCode = "INVALID_TARGET"
                };
            EnsureTheftRuntime();
            // Shares theftInteractionSequence with door lockpicking, so door and building ids
            // never reuse a sequence number.
            string transaction = "BUILDING_LOCKPICK:" + state.ItemRuntime.GameSessionGenerationId + ":"
                + (++theftInteractionSequence) + ":" + activeMapId + ":" + transition.TransitionId;
            ArenaTheftTransactionReceiptV01 receipt = theftRuntime.AttemptBuildingLock(
                productEngines.Theft, productRpgState, transaction, activeMapId,
                transition.TransitionId, transition.BuildingAccess, canonicalWorldMinutes);
            if (receipt.Noticed) SubmitNoticedTheft(receipt.TransactionId);
            SynchronizeProductProjection();
            Status = receipt.ResultCode;
            return receipt;
        }

        /// <summary>
        /// Any unopened outcome maps to "LOCKED". Calling it with an opened outcome throws
        /// ArgumentException.
        /// </summary>
        public static string DoorFailureStatus(ArenaDoorOpenOutcomeV01 outcome)
        {
            if (outcome.Opened) throw new ArgumentException("An opened door does not own a failure message.", nameof(outcome));
            return "LOCKED";
        }

        /// <summary>
        /// A hit counts as a door when the collider is a generated door collider or belongs to a
        /// transform under one.
        /// </summary>
        public bool IsGeneratedDoorCollider(Collider candidate) =>
            MapGenerator != null && Array.Exists(MapGenerator.DoorColliders,
                value => value == candidate || candidate.transform.IsChildOf(value.transform));

        public bool IsPlayerCollider(Collider candidate) =>
            playerCamera != null && (candidate.transform == PlayerCollisionRoot()
            || candidate.transform.IsChildOf(PlayerCollisionRoot()));

        /// <summary>
        /// Uses the nearest CharacterController on the camera or its parents as the player's
        /// collision root, falling back to the camera's own transform.
        /// </summary>
        Transform PlayerCollisionRoot()
        {
            if (playerCamera == null) throw new InvalidOperationException("PLAYER_CAMERA_REQUIRED");
            CharacterController controller = playerCamera.GetComponentInParent<CharacterController>();
            return controller != null ? controller.transform : playerCamera.transform;
        }


        /// <summary>
        /// Generates corpse loot once, moves the actor's fixed contents into the corpse container,
        /// and opens it as the active container. Returns true for any dead actor, even one with no
        /// corpse container.
        /// </summary>
        public bool InteractWithCorpse(ArenaPopulationActorRuntime actor)
        {
            ArenaActorRuntimeStateV01 enemy = actor.FoundationState;
            if (enemy.State != ArenaAiState.Dead) { Status = "ACTOR IS NOT A CORPSE"; return false; }
            // Corpse containers are keyed by the actor's stable id plus ":corpse".
            ArenaContainerInstanceV01 corpse = state.ItemRuntime.Containers.FirstOrDefault(value => value.StableInstanceId == actor.StableInstanceId + ":corpse");
            if (corpse != null && !corpse.LootGenerated)
            {
                ArenaCreatureLootProfileV01 profile = CreatureLootProfile(actor.ActorTemplateId);
                if (profile != null)
                {
                    // The seed is captured before generation so the provenance records the seed
                    // the loot was drawn from.
                    ulong worldSeed = corpse.LootSeed;
                    ArenaLootGenerationResultV01 loot = itemLootCompiler.GenerateCreature(corpse, profile);
                    RecordLootProvenance(corpse, worldSeed, loot);
                    // The state counter and the controller's mirrored property are kept equal.
                    state.RandomLootGenerationEvents++; RandomLootGenerationEvents = state.RandomLootGenerationEvents;
                }
                else { corpse.LootGenerated = true; corpse.Looted = corpse.Contents.Count == 0; }
            }
            if (corpse != null)
            {
                // Fixed stacks with ids missing from the catalogue are skipped. Each added item is
                // named by the current content count, e.g. a corpse holding 2 items gets
                // ":fixed:2".
                foreach (ArenaInventoryStackV01 fixedStack in enemy.FixedContents)
                    if (itemCatalog.ById.ContainsKey(fixedStack.ItemId))
                        corpse.Contents.Add(new ArenaItemInstanceV01 { ItemInstanceId = corpse.StableInstanceId + ":fixed:" + corpse.Contents.Count, ItemDefinitionId = fixedStack.ItemId, Quantity = fixedStack.Quantity, CurrentCondition = fixedStack.Condition ?? itemCatalog.Require(fixedStack.ItemId).ConditionMaximum, MaximumCondition = itemCatalog.Require(fixedStack.ItemId).ConditionMaximum, QualityId = fixedStack.QualityId ?? "", MagicEffectId = fixedStack.MagicEffectId ?? "", CurrentCharges = fixedStack.CurrentCharges, MaximumCharges = fixedStack.MaximumCharges });
                // Clearing FixedContents stops the same stacks being added again on a later
                // search. Looted is true only when the corpse is empty.
                enemy.FixedContents.Clear(); corpse.Opened = true; corpse.Looted = corpse.Contents.Count == 0; ActiveContainerId = corpse.StableInstanceId;
            }
            // An actor with no corpse container is marked as looted, so it counts as searched.
            enemy.CorpseLooted = corpse == null || corpse.Looted; Status = "You search the remains."; return true;
        }
    }
}
