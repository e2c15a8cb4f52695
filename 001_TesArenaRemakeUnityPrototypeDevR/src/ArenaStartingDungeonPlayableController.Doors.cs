/*
 * Handles world interactions in the starting dungeon: bashing chests, opening and closing doors,
 * door and terrain spells, lockpicking doors and buildings, searching corpses, moving items out of
 * containers, and resting. Door actions find the door in state.Doors through the generator's
 * DoorIds index and change that foundation state. They then push the visible result through
 * MapGenerator.SetDoorOpenFromPosition, set Status, and raise DoorAudioEventHandler when a door
 * opens or closes. Theft actions build a transaction id from the session generation id and
 * theftInteractionSequence, hand the attempt to theftRuntime, and end with
 * SynchronizeProductProjection. Container changes are mirrored between the item-runtime container,
 * the foundation container and the population anchors.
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
        /// Bashes the closed chest in front of the camera, using a 0.12 sphere cast over 1.6 units
        /// against all layers while ignoring triggers. Returns true once a bash is made on an
        /// eligible chest, even if the chest stays shut. Returns false when nothing eligible was
        /// hit.
        /// </summary>
        private bool TryBashClosedSourceChestAtImpact()
        {
            RaycastHit hit;
            if (playerCamera == null || !Physics.SphereCast(playerCamera.transform.position, 0.12f, playerCamera.transform.forward, out hit, 1.6f, ~0, QueryTriggerInteraction.Ignore)) return false;
            var interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>();
            if (interaction == null || !interaction.IsSourceClosedChest) return false;
            var foundationContainer = state.Containers.FirstOrDefault(value => value.StableInstanceId == interaction.StableInstanceId);
            var itemContainer = state.ItemRuntime.Containers.FirstOrDefault(value => value.StableInstanceId == interaction.StableInstanceId);
            // Both container records must exist, and neither may be opened. The item container
            // must also have no generated loot, so a chest that was opened or looted another way
            // cannot be bashed.
            if (foundationContainer == null || itemContainer == null || foundationContainer.Opened || itemContainer.Opened || itemContainer.LootGenerated) return false;
            // Damage is minimum + (roll mod range) + modifier, floored at 1. Example: minimum 2,
            // exclusive maximum 8, modifier -1 and roll 13 give 13 % 6 = 1, so 2 + 1 - 1 = 2.
            // Checked arithmetic throws on overflow instead of wrapping.
            var impactDamage = Math.Max(1, checked(playerAttack.DamageMinimumInclusive + (rng.NextUInt16() % (playerAttack.DamageMaximumExclusive - playerAttack.DamageMinimumInclusive)) + playerAttack.EffectiveDamageModifier));
            // Unarmed bashes may recoil for 1 health on a 0–99 roll. Armed bashes wear the
            // equipped weapon by the impact damage instead. productRpgState health is copied from
            // state so the two stay equal.
            if (string.Equals(playerAttack.WeaponDefinitionId, "UNARMED", StringComparison.Ordinal))
            {
                if (ArenaOriginalStaticDoorBashRuntimeV01.ShouldApplyUnarmedRecoil(rng.NextUInt16() % 100)) { state.ApplyPlayerDamage(1); if (productRpgState != null) productRpgState.Health = state.Player.Health; }
            }
            else CommitEquippedWeaponConditionLoss(impactDamage);
            // rng is drawn in a fixed order: damage, then the recoil roll when unarmed, then this
            // outcome roll. Reordering these calls changes results for the same seed.
            var outcome = ArenaOriginalStaticDoorBashRuntimeV01.ResolveClosedSourceChest(true, CurrentStrengthEncoded, impactDamage, rng.NextUInt16() % 100);
            // On success both records are marked opened, and the anchor re-projects the item
            // container so the scene shows the open chest.
            if (outcome.Opened) { foundationContainer.Opened = true; itemContainer.Opened = true; interaction.ProjectContainer(itemContainer); }
            return true;
        }
        /// <summary>
        /// Returns true when the door's open state changed. A pending door spell is tried first.
        /// When the spell runtime does not handle it, the call falls through to the ordinary close
        /// or open.
        /// </summary>
        public bool TryOpenDoorFromReview(int doorIndex, Vector3 openerPosition)
        {
            if (MapGenerator == null || doorIndex < 0 || doorIndex >= MapGenerator.DoorIds.Length) return false;
            // Cleared first so a failed attempt leaves no source word from an earlier door.
            LastOpenedDoorSourceWord = "";
            var doorId = MapGenerator.DoorIds[doorIndex];
            // First throws if the generator's id has no matching door in state.Doors.
            var door = state.Doors.First(value => value.StableDoorId == doorId);
            if (productRpgState?.HasPendingDoorSpell ?? false)
            {
                var spell = ArenaDoorMagicRuntimeV01.SelectDoor(productRpgState, door);
                if (spell.Handled)
                {
                    if (spell.Changed) MapGenerator.SetDoorOpenFromPosition(doorIndex, door.Open, openerPosition);
                    if (spell.Opened) LastOpenedDoorSourceWord = RequireActiveDoorSourceWord(doorId);
                    // Vitals are re-projected after every handled spell selection. Status takes
                    // the spell's code even when the door did not change, and audio fires only for
                    // a changed, opened result.
                    ProjectCanonicalVitalsToPlayable(); Status = spell.Code;
                    if (spell.Changed && spell.Opened) DoorAudioEventHandler?.Invoke(Status);
                    return spell.Changed;
                }
            }
            // An open door closes with no lock check.
            if (door.Open)
            {
                door.Open = false;
                MapGenerator.SetDoorOpenFromPosition(doorIndex, false, openerPosition);
                LastOpenedDoorSourceWord = RequireActiveDoorSourceWord(doorId);
                Status = "DOOR CLOSED";
                DoorAudioEventHandler?.Invoke(Status);
                return true;
            }
            // A closed door goes through the foundation lock check against the player. On failure
            // the visuals are left untouched, Status comes from DoorFailureStatus, and the method
            // returns false.
            var outcome = door.TryOpenWithOutcome(state.Player);
            if (!outcome.Opened) { Status = DoorFailureStatus(outcome); return false; }
            MapGenerator.SetDoorOpenFromPosition(doorIndex, true, openerPosition);
            LastOpenedDoorSourceWord = RequireActiveDoorSourceWord(doorId);
            Status = outcome.RequiredKeyId.HasValue ? "KEY ACCEPTED — DOOR OPEN" : "DOOR OPEN";
            DoorAudioEventHandler?.Invoke(Status);
            return true;
        }
        public bool CancelPendingDoorSpell()
        {
            // Returns false when there is no rpg state or no door spell was pending.
            if (productRpgState == null || !ArenaDoorMagicRuntimeV01.Cancel(productRpgState)) return false;
            ProjectCanonicalVitalsToPlayable(); Status = "DOOR_SPELL_CANCELLED"; return true;
        }


        /// <summary>
        /// Cancels both kinds of pending world spell. The door cancel writes its own status, so the
        /// terrain message is written only when no door spell was cancelled. When both were
        /// pending, the door status stays.
        /// </summary>
        public bool CancelPendingWorldSpell()
        {
            var cancelledTerrain = pendingTerrainMagic != null;
            pendingTerrainMagic = null;
            var cancelledDoor = CancelPendingDoorSpell();
            if (cancelledTerrain && !cancelledDoor) Status = "TERRAIN_SPELL_CANCELLED";
            return cancelledTerrain || cancelledDoor;
        }

        /// <summary>
        /// Returns false only when no terrain spell is pending, meaning the click was not used.
        /// Every other path returns true with a message, including an unavailable runtime or a
        /// missing surface.
        /// </summary>
        public bool TryApplyPendingTerrainMagic(Vector2 screenPosition, out string message)
        {
            message = "";
            if (pendingTerrainMagic == null) return false;
            if (MapGenerator == null || activePersistentMapState == null || playerCamera == null)
            {
                message = "Terrain selection is unavailable.";
                Status = "TERRAIN_MAGIC_RUNTIME_UNAVAILABLE";
                return true;
            }
            var ray = playerCamera.ScreenPointToRay(screenPosition);
            // The selection ray reaches 12 units, and the generator decides which surface suits
            // the spell kind.
            if (!MapGenerator.TryResolveTerrainSelection(ray, 12f, pendingTerrainMagic.Kind, out var point, out var normal))
            {
                message = "Select a valid nearby surface.";
                Status = "TERRAIN_MAGIC_NO_SURFACE_SELECTED";
                return true;
            }
            // The player position is the parent CharacterController's transform, or the camera's
            // position when there is none.
            var result = MapGenerator.CommitTerrainMutation(
                pendingTerrainMagic,
                activePersistentMapState,
                point,
                normal,
                playerCamera.transform.position,
                playerCamera.GetComponentInParent<CharacterController>()?.transform.position ?? playerCamera.transform.position);
            Status = result.Code;
            message = result.Accepted
                ? "Terrain changed. " + result.RemainingSelections + " selection(s) remain."
                : "That surface cannot be changed.";
            // The spell stays pending through rejected mutations and until its remaining
            // selections reach zero. Then it clears, and the spell presentation exits so the
            // weapon is readied.
            if (result.Accepted && result.RemainingSelections == 0)
            {
                pendingTerrainMagic = null;
                ExitSpellPresentationAndReadyWeapon();
            }
            return true;
        }

        /// <summary>
        /// Lockpicks the door at a generator index and returns the theft receipt. Bad input returns
        /// an InvalidTarget receipt before the sequence counter or the source word is touched.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 TryLockpickDoorFromReview(int doorIndex, Vector3 openerPosition)
        {
            if (MapGenerator == null || productEngines == null || productRpgState == null || doorIndex < 0 || doorIndex >= MapGenerator.DoorIds.Length)
                return new ArenaTheftTransactionReceiptV01 { TransactionId = "LOCKPICK_INVALID_TARGET", Outcome = ArenaTheftOutcomeKindV01.InvalidTarget, ResultCode = "INVALID_TARGET" };
            LastOpenedDoorSourceWord = "";
            var doorId = MapGenerator.DoorIds[doorIndex];
            var door = state.Doors.First(value => value.StableDoorId == doorId);
            EnsureTheftRuntime();
            // The id looks like "LOCKPICK:<generation>:7:<map>:<door>". The sequence is
            // pre-incremented, so each attempt in a session gets a new number.
            var transactionId = "LOCKPICK:" + state.ItemRuntime.GameSessionGenerationId + ":" + (++theftInteractionSequence) + ":" + activeMapId + ":" + doorId;
            var receipt = theftRuntime.AttemptDoorLock(productEngines.Theft, productRpgState, transactionId, activeMapId, door);
            if (receipt.Outcome == ArenaTheftOutcomeKindV01.Lockpicked)
            {
                // A Lockpicked outcome must also pass the ordinary door open check. If it does
                // not, the states disagree and an exception is thrown.
                if (!door.TryOpenWithOutcome(state.Player).Opened) throw new InvalidOperationException("LOCKPICK_SUCCESS_DID_NOT_OPEN_DOOR");
                MapGenerator.SetDoorOpenFromPosition(doorIndex, true, openerPosition);
                LastOpenedDoorSourceWord = RequireActiveDoorSourceWord(doorId);
            }
            // Noticed attempts are submitted whatever the outcome, and the projection sync runs on
            // every path past validation.
            if (receipt.Noticed) SubmitNoticedTheft(receipt.TransactionId);
            SynchronizeProductProjection();
            Status = receipt.Outcome == ArenaTheftOutcomeKindV01.Lockpicked ? receipt.ResultCode + " — DOOR OPEN" : receipt.ResultCode;
            return receipt;
        }

        public string InspectDoorState(ArenaDoorStateV01 door)
        {
            if (door == null) throw new ArgumentNullException("door");
            if (door.Open) return "It is open.";
            if (!door.Locked) return "It is unlocked.";
            // A lock level counts only when rpg state exists and the level is above 0. Otherwise
            // the text is a plain "Locked." Levels of 20 or more set the appraisal's flag.
            var requiredLockLevel = productRpgState == null || !(door.LockLevel.HasValue && door.LockLevel.GetValueOrDefault() > 0) ? 0 : door.LockLevel.GetValueOrDefault();
            return requiredLockLevel == 0 ? "Locked." : ArenaOriginalThievingRuntimeV01.LockAppraisalMessage(productRpgState, requiredLockLevel, requiredLockLevel >= 20);
        }


        /// <summary>
        /// Returns the door's source word from the loaded package descriptor that matches both the
        /// door id and the active level. Single throws on zero or several matches, and a blank word
        /// throws. So every door that is toggled needs exactly one descriptor for the active level.
        /// </summary>
        string RequireActiveDoorSourceWord(string doorId)
        {
            var package = MapGenerator?.LoadedPackage ?? throw new InvalidOperationException("ACTIVE_DOOR_AUDIO_PACKAGE_REQUIRED");
            var word = package.DoorDescriptors.Single(value => string.Equals(value.DoorId, doorId, StringComparison.Ordinal) && string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal)).OriginalSourceWord;
            if (string.IsNullOrWhiteSpace(word)) throw new InvalidOperationException("ACTIVE_DOOR_AUDIO_SOURCE_WORD_REQUIRED:" + doorId);
            return word;
        }

        /// <summary>
        /// Any failed precondition throws instead of returning. These include a transition not
        /// owned by the current generator and a lockpick not allowed at the current world minutes.
        /// Passing all of them rolls the building lock difficulty into rpg state, which is then
        /// synced.
        /// </summary>
        public void ObserveOrdinaryLockedBuilding(ArenaMapTransitionRuntimeV01 transition)
        {
            if (transition == null || productRpgState == null || MapGenerator == null || transition.BuildingAccess == null || !ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(transition.BuildingAccess, canonicalWorldMinutes) || !MapGenerator.TransitionRuntimes.Contains(transition))
                throw new InvalidOperationException("BUILDING_LOCK_OBSERVATION_AUTHORITY_REQUIRED");
            ArenaOriginalThievingRuntimeV01.RollBuildingLockDifficulty(productRpgState);
            SynchronizeProductProjection();
        }

        /// <summary>
        /// Uses the same receipt pattern as door lockpicking. Nothing is opened here, and only the
        /// receipt reports the outcome.
        /// </summary>
        public ArenaTheftTransactionReceiptV01 TryLockpickBuildingTransition(ArenaMapTransitionRuntimeV01 transition)
        {
            if (transition == null || MapGenerator == null || productEngines == null || productRpgState == null || transition.BuildingAccess == null || !MapGenerator.TransitionRuntimes.Contains(transition))
                return new ArenaTheftTransactionReceiptV01 { TransactionId = "BUILDING_LOCKPICK_INVALID_TARGET", Outcome = ArenaTheftOutcomeKindV01.InvalidTarget, ResultCode = "INVALID_TARGET" };
            EnsureTheftRuntime();
            var transactionId = "BUILDING_LOCKPICK:" + state.ItemRuntime.GameSessionGenerationId + ":" + (++theftInteractionSequence) + ":" + activeMapId + ":" + transition.TransitionId;
            var receipt = theftRuntime.AttemptBuildingLock(productEngines.Theft, productRpgState, transactionId, activeMapId, transition.TransitionId, transition.BuildingAccess, canonicalWorldMinutes);
            if (receipt.Noticed) SubmitNoticedTheft(receipt.TransactionId);
            SynchronizeProductProjection();
            Status = receipt.ResultCode;
            return receipt;
        }

        /// <summary>
        /// Every outcome that did not open maps to "LOCKED". Passing an opened outcome is a caller
        /// error and throws.
        /// </summary>
        public static string DoorFailureStatus(ArenaDoorOpenOutcomeV01 outcome)
        {
            if (outcome.Opened) throw new ArgumentException("An opened door does not own a failure message.", "outcome");
            return "LOCKED";
        }

        public bool IsGeneratedDoorCollider(Collider candidate)
        {
            // Matches a door collider itself or any collider under one of the door colliders'
            // transforms.
            return MapGenerator != null && Array.Exists(MapGenerator.DoorColliders, value => value == candidate || candidate.transform.IsChildOf(value.transform));
        }

        public bool IsPlayerCollider(Collider candidate)
        {
            if (playerCamera == null) return false;
            var root = PlayerCollisionRoot();
            return candidate.transform == root || candidate.transform.IsChildOf(root);
        }

        /// <summary>
        /// Returns the CharacterController's transform when the camera sits under one, or else the
        /// camera itself.
        /// </summary>
        private Transform PlayerCollisionRoot()
        {
            if (playerCamera == null) throw new InvalidOperationException("PLAYER_CAMERA_REQUIRED");
            var controller = playerCamera.GetComponentInParent<CharacterController>();
            return controller != null ? controller.transform : playerCamera.transform;
        }

        public bool InteractWithCorpse(ArenaPopulationActorRuntime actor)
        {
            var foundationActor = actor.FoundationState;
            // Only dead actors can be searched. Anything else sets Status and returns false.
            if (foundationActor.State != ArenaAiState.Dead)
            {
                Status = "ACTOR IS NOT A CORPSE";
                return false;
            }
            GrantCreatureDefeatKey(foundationActor);
            // A corpse container's id is the actor's id with ":corpse" appended.
            var container = state.ItemRuntime.Containers.FirstOrDefault(value => value.StableInstanceId == actor.StableInstanceId + ":corpse");
            // Loot is generated at most once. With a loot profile, the compiler runs from the
            // container's seed, provenance is recorded and the event counter rises. Without a
            // profile, the container is just marked generated, and it counts as looted when empty.
            if (container != null && !container.LootGenerated && CreatureLootProfile(actor.ActorTemplateId) is ArenaCreatureLootProfileV01 profile) { var seed = container.LootSeed; var loot = itemLootCompiler.GenerateCreature(container, profile); RecordLootProvenance(container, seed, loot); state.RandomLootGenerationEvents++; RandomLootGenerationEvents = state.RandomLootGenerationEvents; } else if (container != null && !container.LootGenerated) { container.LootGenerated = true; container.Looted = container.Contents.Count == 0; }
            if (container != null)
            {
                // Fixed equipment is materialized once into the real item-runtime container.
                foreach (var stack in foundationActor.FixedContents)
                {
                    if (!itemCatalog.ById.ContainsKey(stack.ItemId)) continue;
                    var definition = itemCatalog.Require(stack.ItemId);
                    // The new id uses the current Contents count as a suffix. A container holding
                    // 2 items gets ":fixed:2" for the next stack, and the count grows with each
                    // add.
                    container.Contents.Add(new ArenaItemInstanceV01
                    {
                        ItemInstanceId = container.StableInstanceId + ":fixed:" + container.Contents.Count,
                        ItemDefinitionId = stack.ItemId,
                        Quantity = stack.Quantity,
                        CurrentCondition = stack.Condition ?? definition.ConditionMaximum,
                        MaximumCondition = definition.ConditionMaximum,
                        QualityId = stack.QualityId ?? "",
                        MagicEffectId = stack.MagicEffectId ?? "",
                        CurrentCharges = stack.CurrentCharges,
                        MaximumCharges = stack.MaximumCharges
                    });
                }
                foundationActor.FixedContents.Clear();
                container.Opened = true;
                container.Looted = container.Contents.Count == 0;
                ActiveContainerId = container.StableInstanceId;
            }
            // With no container, the corpse counts as looted at once.
            foundationActor.CorpseLooted = container == null || container.Looted;
            Status = "You search the remains.";
            return true;
        }

        /// <summary>
        /// Moves an amount of one item from the active container into the player's inventory
        /// through the transaction runtime. Foundation and scene copies are refreshed only when the
        /// transaction commits.
        /// </summary>
        public ArenaItemTransactionResultV01 TransferFromActiveContainer(string itemInstanceId, int amount)
        {
            var container = ActiveContainer;
            if (container == null) return new ArenaItemTransactionResultV01(
                "NONE", false, "NO_ACTIVE_CONTAINER", "");
            var runtimeEquipmentAuthority = new ArenaDefinitionEquipmentPermissionAuthorityV01();
            var transactions = new ArenaInventoryTransactionRuntimeV01(itemCatalog, runtimeEquipmentAuthority);
            // The id uses the next transaction sequence value. The counter is not advanced here.
            var id = "CONTAINER:" + state.ItemRuntime.GameSessionGenerationId + ":" + (state.ItemRuntime.TransactionSequence + 1);
            var result = transactions.Execute(state.ItemRuntime,
                new ArenaItemTransactionRequestV01 {
                    TransactionId = id,
                    Kind = ArenaItemTransactionKindV01.TransferFromContainer,
                    OwnerInstanceId = container.StableInstanceId,
                    ItemInstanceId = itemInstanceId,
                    Amount = amount
                });
            if (result.Committed)
            {
                var foundationContainer = state.Containers.FirstOrDefault(x => x.StableInstanceId == container.StableInstanceId);
                // Re-read from the item runtime after the commit. Single throws unless exactly one
                // container has this id.
                container = state.ItemRuntime.Containers.Single(x => x.StableInstanceId == container.StableInstanceId);
                if (foundationContainer != null)
                {
                    // The foundation copy is rebuilt from the runtime contents, keeping only
                    // definition id, quantity and condition.
                    foundationContainer.Contents = container.Contents.Select(x => new ArenaInventoryStackV01 {
                        ItemId = x.ItemDefinitionId, Quantity = x.Quantity, Condition = x.CurrentCondition }).ToList();
                    foundationContainer.Opened = container.Opened;
                    foundationContainer.Looted = container.Looted;
                }
                // Update the foundation actor. Keep the original
                // actor identity separate from the derived :corpse runtime container id.
                var actorId = container.StableInstanceId.EndsWith(":corpse", StringComparison.Ordinal)
                    ? container.StableInstanceId.Substring(0, container.StableInstanceId.Length - ":corpse".Length)
                    : "";
                var actor = state.Actors.FirstOrDefault(x => x.StableInstanceId == actorId);
                if (actor != null) actor.CorpseLooted = container.Looted;
                // Every active container anchor with this id re-projects the updated contents.
                foreach (var anchor in ActivePopulationComponents<ArenaPopulationInteractionRuntime>())
                    if (anchor.Kind == ArenaPopulationInteractionKind.Container && anchor.StableInstanceId == container.StableInstanceId)
                        anchor.ProjectContainer(container);
                SynchronizeProductProjection(); }
            return result;
        }

        public bool HasHostileNearPlayer()
        {
            // Any living actor whose approximate distance to the player is under 800 counts. No
            // other actor property is checked.
            return state.Actors.Any(actor => actor.Alive && ArenaOriginalAiMath.ApproximateDistance(actor.Position, state.Player.Position) < 800);
        }

        public ArenaRestCampSequenceV01 BeginRest(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 rpg, ArenaRestModeV02 mode, int requestedHours, int? authorityInterruptionHour = null)
        {
            var inCity = InCityWithoutActiveInnRoom();
            // The encounter callback is passed only when CanDispatchSourceEncounter is true.
            // Otherwise the rest runtime gets null.
            var sequence = ArenaRestCampRuntimeV02.Begin(registry, rpg, state, new ArenaRestCampRequestV02(mode, requestedHours, inCity,
                HasHostileNearPlayer(), authorityInterruptionHour,
                CanDispatchSourceEncounter ? DispatchSourceEncounterAcrossRestHour : (Func<long, long, bool>)null));
            Status = sequence.Result?.Message ?? "Resting...";
            return sequence;
        }
        /// <summary>
        /// Walks each minute after the start through the end, inclusive. Wilderness encounters are
        /// tried on hour boundaries and the encounter table every minute, and the first spawn
        /// returns true. Example: 119 to 121 checks wilderness and the table at 120, then only the
        /// table at 121.
        /// </summary>
        bool DispatchSourceEncounterAcrossRestHour(long startingWorldMinutes, long endingWorldMinutes)
        {
            for (var boundary = checked(startingWorldMinutes + 1); boundary <= endingWorldMinutes; boundary++)
            {
                if (boundary % 60 == 0 && DispatchSourceEncounter(ArenaRandEncounterCallbackKindV01.Wilderness, boundary, true).Spawn != null) return true;
                if (DispatchSourceEncounter(ArenaRandEncounterCallbackKindV01.EncounterTable, boundary, true).Spawn != null) return true;
            }
            return false;
        }

        public ArenaRestCampStepV01 AdvanceRest(ArenaRestCampSequenceV01 sequence)
        {
            if (sequence == null) throw new ArgumentNullException("sequence");
            // Each call advances one hour. A finished result applies the completed-rest
            // projection, and otherwise Status counts the hours passed.
            var step = sequence.AdvanceHour();
            if (step.Result != null) ApplyCompletedRestProjection(step.Result);
            else Status = step.CompletedHours == 1 ? "1 hour passed..." : step.CompletedHours + " hours passed...";
            return step;
        }

        public void AdvanceClassDayEffects(long startingMinutes, long endingMinutes)
        {
            if (productRegistry == null || productRpgState == null) return;
            // Syncs the projection only when the knight repair over the minute span reports more
            // than zero repairs.
            if (ArenaClassDayChangeRuntimeV01.ApplyKnightRepair(
                productRegistry, productRpgState, itemCatalog, state.ItemRuntime,
                startingMinutes, endingMinutes) > 0) SynchronizeProductProjection();
        }
    }
}
