/*
 * Runs the player's quest-actor interactions, inventory transactions (including drops that must
 * appear in the world), and the two-way sync between canonical item/RPG state and the playable
 * `state.Player`. Quest interactions ask `QuestActorInteractionHandler` first. Only when it
 * accepts is the binding marked committed and the actor or entity removed from the population
 * compiler and the persistent map state, with `MutationSequence` bumped. Item transactions run
 * through `ArenaInventoryTransactionRuntimeV01` against `state.ItemRuntime`. A committed drop is
 * then stamped with map and position data, turned into a tracked GameObject, and followed by
 * `SynchronizeProductProjection`. Vitals flow both ways: `SynchronizeCanonicalVitals` pushes
 * playable values into `productRpgState`, and `ProjectCanonicalVitalsToPlayable` pulls them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>Commit source-proven quest NPC objectives without granting an uncataloged vendor service dispatch.</summary>
        bool InteractWithQuestNpc(ArenaPopulationInteractionRuntime npc)
        {
            // Returns false with no side effects when actions are suppressed or no handler is set;
            // only a `RescueNpc` binding that is not yet committed goes further.
            if (PlayerActionsSuppressed || QuestActorInteractionHandler == null) return false;
            var binding = npc.GetComponent<ArenaQuestActorProductBindingV01>();
            if (binding == null || binding.ObjectiveCommitted || binding.ObjectiveKind != ArenaGeneratedQuestObjectiveKindV01.RescueNpc) return false;
            // Both the compiler's blueprint set and the persistent map's blueprint dictionary must
            // hold the NPC before the handler is asked. A missing entry throws instead of
            // returning false, so it is treated as an error, not a declined interaction.
            if (activePopulationCompiler == null || activePersistentMapState == null
                || !activePopulationCompiler.DynamicEntityBlueprints.ContainsKey(npc.StableInstanceId)
                || !activePersistentMapState.DynamicEntityBlueprintById.ContainsKey(npc.StableInstanceId))
                throw new InvalidOperationException("QUEST_NPC_CANONICAL_PREIMAGE_REQUIRED");
            // `Defeated` is always false for a rescue; the handler alone decides whether the
            // objective is accepted.
            var result = QuestActorInteractionHandler(new ArenaQuestActorProductInteractionV01 {
                QuestId = binding.QuestId, SemanticActorId = binding.SemanticActorId, RuntimeStableActorId = npc.StableInstanceId,
                MapId = activeMapId, ObjectiveKind = binding.ObjectiveKind, Defeated = false
            });
            // A rejection from the handler leaves the binding and all map state unchanged.
            if (!result) return false;
            // The steps run in order: mark committed, drop the persisted blueprint, then remove
            // the entity from the compiler, which throws if the compiler no longer has it.
            binding.ObjectiveCommitted = true;
            activePersistentMapState.DynamicEntityBlueprintById.Remove(npc.StableInstanceId);
            if (!activePopulationCompiler.RemoveDynamicEntity(npc.StableInstanceId))
                throw new InvalidOperationException("QUEST_NPC_DYNAMIC_PREIMAGE_MISSING");
            // Incremented once per accepted rescue.
            activePersistentMapState.MutationSequence++;
            Status = "QUEST TARGET RESCUED — RETURN TO THE QUEST GIVER";
            return true;
        }

        /// <summary>
        /// Explicitly qualifies a quest creature, or composes with the existing corpse inspection authority
        /// for every ordinary actor.
        /// </summary>
        public bool InteractWithActor(ArenaPopulationActorRuntime actor)
        {
            // Unlike `InteractWithQuestNpc`, a paralyzed player here also gets a status message.
            if (PlayerActionsSuppressed) { Status = "YOU ARE PARALYZED"; return false; }
            var binding = actor.GetComponent<ArenaQuestActorProductBindingV01>();
            // Only a living actor with a `CaptureCreature` or `RescueNpc` binding takes the quest
            // path; dead quest actors and every other actor fall through to corpse inspection.
            if (binding != null && actor.FoundationState.Alive && (binding.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.CaptureCreature || binding.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.RescueNpc))
                return InteractWithQuestActor(actor, binding);
            return InteractWithCorpse(actor);
        }

        /// <summary>
        /// Called after damage has been applied to `target`. Capture qualifies only while health is
        /// strictly below half of maximum under integer division. Example: `MaximumHealth` 31 gives
        /// 31/2 = 15, so `Health` 14 proceeds and `Health` 15 returns false.
        /// </summary>
        bool TryCaptureQuestActorAfterDamage(ArenaActorRuntimeStateV01 target)
        {
            // `SingleOrDefault` throws if two runtimes share the same stable id.
            var actor = actorRuntimes.SingleOrDefault(value => value != null && string.Equals(value.StableInstanceId, target.StableInstanceId, StringComparison.Ordinal));
            var binding = actor?.GetComponent<ArenaQuestActorProductBindingV01>();
            // Actors with a negative `SourceOriginalClassId` or a non-positive maximum health
            // never qualify.
            if (actor == null || binding == null || binding.ObjectiveCommitted || binding.ObjectiveKind != ArenaGeneratedQuestObjectiveKindV01.CaptureCreature || actor.SourceOriginalClassId < 0 || target.MaximumHealth <= 0 || target.Health >= target.MaximumHealth / 2) return false;
            return InteractWithQuestActor(actor, binding, damageCommitted: true);
        }

        bool InteractWithQuestActor(ArenaPopulationActorRuntime actor, ArenaQuestActorProductBindingV01 binding, bool damageCommitted = false)
        {
            // Guards against committing the same objective twice, for example a capture attempt
            // after a rescue has already committed.
            if (QuestActorInteractionHandler == null || binding.ObjectiveCommitted) return false;
            // The payload is built before consumption, so its `Health` and `MaximumHealth` reflect
            // the post-damage values.
            if (!QuestActorInteractionHandler(QuestActorInteraction(actor, binding, false, damageCommitted))) return false;
            binding.ObjectiveCommitted = true;
            ConsumeQuestActor(actor.StableInstanceId);
            Status = binding.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.CaptureCreature ? "QUEST TARGET CAPTURED — RETURN TO THE QUEST GIVER" : "QUEST TARGET RESCUED — RETURN TO THE QUEST GIVER";
            return true;
        }

        /// <summary>
        /// Snapshots the binding's quest identity together with the actor's class id and current
        /// vitals, so the handler can judge the interaction on its own.
        /// </summary>
        ArenaQuestActorProductInteractionV01 QuestActorInteraction(ArenaPopulationActorRuntime actor, ArenaQuestActorProductBindingV01 binding, bool defeated, bool damageCommitted = false)
            => new ArenaQuestActorProductInteractionV01 {
                QuestId = binding.QuestId, SemanticActorId = binding.SemanticActorId, RuntimeStableActorId = actor.StableInstanceId,
                MapId = activeMapId, ObjectiveKind = binding.ObjectiveKind, Defeated = defeated, DamageCommitted = damageCommitted,
                OriginalClassId = actor.SourceOriginalClassId, Health = actor.FoundationState.Health, MaximumHealth = actor.FoundationState.MaximumHealth
            };

        /// <summary>
        /// Removes a consumed quest actor from every store: live actors, its corpse container, the
        /// persisted blueprint, actor state, corpse container state, and finally the compiler. It
        /// throws up front if the runtime map objects are absent.
        /// </summary>
        void ConsumeQuestActor(string stableInstanceId)
        {
            if (activePopulationCompiler == null || activePersistentMapState == null) throw new InvalidOperationException("QUEST_ACTOR_CONSUMPTION_RUNTIME_REQUIRED");
            state.Actors.RemoveAll(value => string.Equals(value.StableInstanceId, stableInstanceId, StringComparison.Ordinal));
            // The corpse container id is derived from the actor id, e.g. "A12" becomes
            // "A12:corpse".
            state.ItemRuntime.Containers.RemoveAll(value => string.Equals(value.StableInstanceId, stableInstanceId + ":corpse", StringComparison.Ordinal));
            activePersistentMapState.DynamicActorBlueprintById.Remove(stableInstanceId);
            activePersistentMapState.ActorStateById.Remove(stableInstanceId);
            activePersistentMapState.ContainerStateById.Remove(stableInstanceId + ":corpse");
            if (!activePopulationCompiler.RemoveDynamicActor(stableInstanceId))
                throw new InvalidOperationException("QUEST_ACTOR_DYNAMIC_PREIMAGE_MISSING:" + stableInstanceId);
            activePersistentMapState.MutationSequence++;
            // Runs last, after every store has dropped the actor.
            RefreshActiveActorBindings();
        }

        /// <summary>
        /// Commits item transactions through the normal inventory path. Drops require local authored or
        /// runtime-materializable presentation proof; otherwise they fail closed before state mutation.
        /// </summary>
        public ArenaItemTransactionResultV01 ExecuteProductItemTransaction(ArenaItemTransactionKindV01 kind, string itemInstanceId, int amount = 0,
            IArenaEquipmentPermissionAuthorityV01 permissionAuthority = null)
        {
            // The default authority uses the player's class and race ids as strings, or empty
            // strings when there is no RPG state.
            var authority = permissionAuthority ?? new ArenaDefinitionEquipmentPermissionAuthorityV01 { ClassId = productRpgState?.ClassId.ToString() ?? "", RaceId = productRpgState?.RaceId.ToString() ?? "" };
            // Only drops are pre-checked; `item` is null for other kinds or an unknown id, and the
            // executor then judges the request itself.
            var item = kind == ArenaItemTransactionKindV01.Drop ? state.ItemRuntime.Inventory.Items.FirstOrDefault(value => value.ItemInstanceId == itemInstanceId) : null;
            // Fails before the executor runs, so no transaction sequence number is consumed.
            if (item != null && !CanMaterializeDroppedItem(item)) return new ArenaItemTransactionResultV01("NONE", false, "DROP_PRESENTATION_AUTHORITY_UNRESOLVED", "");
            var executor = new ArenaInventoryTransactionRuntimeV01(itemCatalog, authority);
            // The id predicts the next sequence number. Example: session "S1", sequence 41, kind
            // Drop gives "PRODUCT:S1:42:Drop", and the owner becomes "PLAYER-DROP:<map
            // generation>:42".
            var id = $"PRODUCT:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}:{kind}";
            var result = executor.Execute(state.ItemRuntime, new ArenaItemTransactionRequestV01 {
                TransactionId = id, Kind = kind, ItemInstanceId = itemInstanceId, Amount = amount,
                OwnerInstanceId = kind == ArenaItemTransactionKindV01.Drop ? $"PLAYER-DROP:{state.ItemRuntime.MapGenerationId}:{state.ItemRuntime.TransactionSequence + 1}" : ""
            });
            if (result.Committed)
            {
                // The new drop is found as the last uncollected `PLAYER_DROP` world item.
                var dropped = kind == ArenaItemTransactionKindV01.Drop ? state.ItemRuntime.WorldItems.LastOrDefault(x => x.SourceRecord == "PLAYER_DROP" && !x.Collected) : null;
                if (dropped != null)
                {
                    // The generation ids are stamped so `RebuildDroppedWorldPresentation`'s filter
                    // matches this item later. The player's 2D `Position.Y` becomes the world `Z`.
                    dropped.WorldGenerationId = state.ItemRuntime.WorldGenerationId;
                    dropped.MapGenerationId = state.ItemRuntime.MapGenerationId;
                    dropped.MapId = activeMapId; dropped.LevelId = activeLevelId;
                    dropped.X = state.Player.Position.X; dropped.Z = state.Player.Position.Y;
                    // The mirror entry is added only if it is not already present; a null
                    // condition is stored as 0.
                    if (!state.WorldItems.Any(existing => existing.StableInstanceId == dropped.StableInstanceId)) state.WorldItems.Add(new ArenaWorldItemStateV01 {
                        StableInstanceId = dropped.StableInstanceId, ItemId = dropped.Item.ItemDefinitionId, Quantity = dropped.Item.Quantity, Condition = dropped.Item.CurrentCondition.GetValueOrDefault() });
                    MaterializeDroppedWorldItem(dropped);
                }
                // Projection runs for every committed transaction kind, not only drops.
                SynchronizeProductProjection();
            }
            return result;
        }

        /// <summary>
        /// Ammunition, keys and lockpicks/tools can never be dropped. Anything else needs either a
        /// local template presentation, or a dry player with a loaded package and a compiler able
        /// to create dropped equipment. `&amp;&amp;` binds tighter than `||`, so the wet check
        /// applies only to the fallback.
        /// </summary>
        bool CanMaterializeDroppedItem(ArenaItemInstanceV01 item)
        {
            var family = itemCatalog.Require(item.ItemDefinitionId).Family;
            if (family == ArenaItemFamilyV01.Ammunition || family == ArenaItemFamilyV01.Key || family == ArenaItemFamilyV01.LockpickOrTool) return false;
            return FindLocalDropPresentation() != null
                || !state.Player.Wet && MapGenerator?.LoadedPackage != null
                    && (activePopulationCompiler?.CanCreateDroppedEquipment ?? false);
        }

        /// <summary>
        /// Skips markers created by earlier drops (named with the `PLAYER_DROP__` prefix), so
        /// clones always come from an authored presentation.
        /// </summary>
        ArenaPopulationInteractionRuntime FindLocalDropPresentation() => ActivePopulationComponents<ArenaPopulationInteractionRuntime>()
            .FirstOrDefault(interaction => interaction.SourceRecordId == DroppedEquipmentSourceRecord && !interaction.gameObject.name.StartsWith("PLAYER_DROP__", StringComparison.Ordinal));

        /// <summary>
        /// Adds a direct Unity representation on which ordinary interaction can recover the canonical
        /// instance.
        /// </summary>
        void MaterializeDroppedWorldItem(ArenaWorldItemInstanceV01 dropped)
        {
            // Idempotent per stable id, which keeps repeated calls from the transaction and
            // rebuild paths from duplicating markers.
            if (dropped.Collected || materializedDroppedWorldItems.ContainsKey(dropped.StableInstanceId)) return;
            var presentation = FindLocalDropPresentation();
            GameObject marker;
            if (presentation != null)
            {
                // The clone keeps the template's parent. Its position is converted from arena
                // units while preserving the template's map-local Y.
                marker = Instantiate(presentation.gameObject, presentation.transform.parent);
                marker.transform.position = ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityWorldPreservingMapLocalY(RequireCoordinateMapRoot(), dropped.X, dropped.Z, presentation.transform.position);
            }
            else
            {
                var package = MapGenerator?.LoadedPackage;
                // This is the same fallback condition that `CanMaterializeDroppedItem` checks; it
                // throws if neither presentation path is available.
                if (package == null || activePopulationCompiler?.CanCreateDroppedEquipment != true) throw new InvalidOperationException("DROPPED_EQUIPMENT_SOURCE_PRESENTATION_MISSING");
                // Converts the arena position to a cell so the surface elevation under the drop
                // can be sampled.
                var cell = ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(dropped.X, dropped.Z);
                var surfaceY = EncounterSurfaceElevation(package, cell.X, cell.Y);
                marker = activePopulationCompiler.CreateDroppedEquipment(dropped.StableInstanceId, dropped.Item.ItemDefinitionId, dropped.X, dropped.Z, surfaceY);
            }
            // This prefix is what `FindLocalDropPresentation` uses to exclude drop markers.
            marker.name = "PLAYER_DROP__" + dropped.StableInstanceId;
            // The identity is overwritten whichever path built the marker, so interaction resolves
            // the canonical world item rather than the template's record.
            var identity = marker.GetComponent<ArenaPopulationInteractionRuntime>();
            identity.StableInstanceId = dropped.StableInstanceId;
            identity.SourceRecordId = DroppedEquipmentSourceRecord;
            identity.Kind = ArenaPopulationInteractionKind.FixedItem;
            identity.InventoryBackendPresent = true;
            identity.ItemId = dropped.Item.ItemDefinitionId;
            identity.LootAuthorityStatus = "SOURCE_PROVEN_PLAYER_DROP_PRESENTATION";
            identity.LootTableReference = "";
            identity.IsEmpty = false; identity.Consumed = false; identity.LastInteraction = "";
            // Adds a box collider only when the marker has none.
            if (marker.GetComponent<Collider>() == null) marker.AddComponent<BoxCollider>();
            // A clone inherits the template's active state, so it is activated explicitly.
            marker.SetActive(true);
            materializedDroppedWorldItems.Add(dropped.StableInstanceId, marker);
        }

        /// <summary>Recreates the equipment presentations owned by canonical item runtime state.</summary>
        void RebuildDroppedWorldPresentation()
        {
            // Deactivates each marker before `Destroy`, because `Destroy` only takes effect at the
            // end of the frame.
            foreach (var marker in materializedDroppedWorldItems.Values)
                if (marker != null) { marker.SetActive(false); Destroy(marker); }
            materializedDroppedWorldItems.Clear();
            // Only drops from the current world and map generation are recreated.
            foreach (var dropped in state.ItemRuntime.WorldItems.Where(item =>
                item.SourceRecord == "PLAYER_DROP" && !item.Collected && item.WorldGenerationId == state.ItemRuntime.WorldGenerationId
                && item.MapGenerationId == state.ItemRuntime.MapGenerationId)) MaterializeDroppedWorldItem(dropped);
        }

        public void SynchronizeProductProjection()
        {
            var before = state.Player.EquippedWeaponId;
            if (productRpgState != null)
            {
                // Captures the maxima first; vitals are re-projected only when projecting items
                // changes maximum magicka or fatigue.
                var beforeMagicka = productRpgState.Derived.MaximumMagicka;
                var beforeFatigue = productRpgState.Derived.MaximumFatigueStored;
                ArenaItemUnityAdapterV01.ProjectToAcceptedRpg(state.ItemRuntime, itemCatalog, productRpgState);
                if (productRpgState.Derived.MaximumMagicka != beforeMagicka || productRpgState.Derived.MaximumFatigueStored != beforeFatigue) ProjectCanonicalVitalsToPlayable();
            }
            // The playable inventory is rebuilt in full on every call.
            state.Player.Inventory = state.ItemRuntime.Inventory.Items.Select(item => new ArenaInventoryStackV01 {
                ItemId = item.ItemDefinitionId, Quantity = item.Quantity, Condition = item.CurrentCondition }).ToList();
            state.ItemRuntime.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.RightHand, out var weaponInstance);
            // `First` throws if the right-hand instance is missing from the inventory.
            state.Player.EquippedWeaponId = weaponInstance == null ? "" : state.ItemRuntime.Inventory.Items.First(x => x.ItemInstanceId == weaponInstance).ItemDefinitionId;
            // Any weapon change, including unequipping, lowers the weapon and hides the viewmodel.
            if (!string.Equals(before, state.Player.EquippedWeaponId, StringComparison.Ordinal))
            { state.Player.WeaponState = ArenaWeaponState.Lowered; Viewmodel?.Hide(state.Player.EquippedWeaponId); }
        }

        /// <summary>
        /// Pushes playable vitals into the RPG state, the reverse of
        /// `ProjectCanonicalVitalsToPlayable`; with no RPG state it does nothing.
        /// </summary>
        public void SynchronizeCanonicalVitals()
        {
            if (productRpgState == null) return;
            productRpgState.Health = state.Player.Health;
            productRpgState.Magicka = state.Player.Magicka;
            productRpgState.FatigueStored = state.Player.Fatigue;
        }

        public void RefreshCanonicalVitalsFromRpg()
        {
            ProjectCanonicalVitalsToPlayable();
        }

        /// <summary>
        /// Applies one lava pulse through accepted RPG health/death rules.
        /// </summary>
        public bool ApplyLavaHazardPulse()
        {
            if (productRpgState == null) return false;
            // An uncommitted pulse leaves the playable state and `Status` untouched.
            if (!ArenaLavaHazardProductRuntimeV01.ApplyPulse(productRpgState).Committed) return false;
            // Death is read from the projected `Alive`, which is derived from RPG health.
            ProjectCanonicalVitalsToPlayable();
            Status = state.Player.Alive ? "LAVA BURNS YOU" : "YOU HAVE DIED";
            return true;
        }

        void ProjectCanonicalVitalsToPlayable()
        {
            if (productRpgState == null) return;
            state.Player.MaximumHealth = productRpgState.Derived.MaximumHealth;
            state.Player.Health = productRpgState.Health;
            state.Player.MaximumMagicka = productRpgState.Derived.MaximumMagicka;
            state.Player.Magicka = productRpgState.Magicka;
            state.Player.MaximumFatigue = productRpgState.Derived.MaximumFatigueStored;
            state.Player.Fatigue = productRpgState.FatigueStored;
            // Health of 0 or below marks the player dead.
            state.Player.Alive = productRpgState.Health > 0;
        }

        void CommitEquippedWeaponConditionLoss(int damage)
        {
            // Only the right-hand slot is considered, and non-positive damage is ignored.
            if (productRpgState == null || damage <= 0 || !state.ItemRuntime.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.RightHand, out var instanceId)) return;
            CommitWeaponConditionLoss(instanceId, damage);
        }

        void CommitWeaponConditionLoss(string instanceId, int damage)
        {
            if (productRpgState == null || damage <= 0 || string.IsNullOrEmpty(instanceId)) return;
            // Both the inventory view and the RPG view of the item are needed; an item without a
            // condition value is skipped.
            var item = state.ItemRuntime.Inventory.Items.SingleOrDefault(value => value.ItemInstanceId == instanceId);
            var rpgItem = productRpgState.Items.SingleOrDefault(value => value.StableInstanceId == instanceId);
            if (item?.CurrentCondition == null || rpgItem == null) return;
            var definition = itemCatalog.Require(item.ItemDefinitionId);
            var equipped = state.ItemRuntime.Equipment.EquippedInstanceBySlot.GetValueOrDefault(ArenaEquipmentSlotV01.RightHand) == instanceId;
            var qualityIndex = ResolveEquippedWeaponMaterialIndex(rpgItem, definition);
            // The artifact flag is passed as the fourth argument to `ApplyConditionLoss`.
            var destroy = rpgItem.ArtifactId.HasValue;
            // The new condition is written back as a delta through an `UpdateCondition`
            // transaction; for example, 50 dropping to 44 sends `Amount` -6.
            var afterCondition = ArenaEquipmentRuntimeV01.ApplyConditionLoss(rpgItem, damage, qualityIndex, destroy, false);
            new ArenaInventoryTransactionRuntimeV01(itemCatalog,
                new ArenaDefinitionEquipmentPermissionAuthorityV01()).Execute(state.ItemRuntime,
                new ArenaItemTransactionRequestV01 {
                    TransactionId = $"WEAPON-CONDITION:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}",
                    Kind = ArenaItemTransactionKindV01.UpdateCondition, ItemInstanceId = instanceId, Amount = afterCondition - item.CurrentCondition.Value
                });
            // Only an equipped weapon reaching 0 triggers re-projection, lowering, hiding and the
            // broken status.
            if (afterCondition == 0 && equipped) { SynchronizeProductProjection(); state.Player.WeaponState = ArenaWeaponState.Lowered; Viewmodel?.Hide(""); Status = "WEAPON BROKEN"; }
        }

        static int ResolveEquippedWeaponMaterialIndex(ArenaRpgItemStateV01 rpgItem, ArenaItemDefinitionV01 definition)
        {
            // An explicit quality below 8 takes priority; otherwise the material name maps
            // case-insensitively to 0–7, e.g. "Ebony" gives 7. An unknown material gives 1, the
            // same index as steel.
            if (rpgItem.ExplicitQualityId is byte quality && quality < 8) return quality;
            return definition.Material.ToUpperInvariant() switch
            {
                "IRON" => 0,
                "STEEL" => 1,
                "SILVER" => 2,
                "ELVEN" => 3,
                "DWARVEN" => 4,
                "MITHRIL" => 5,
                "ADAMANTIUM" => 6,
                "EBONY" => 7,
                _ => 1,
            };
        }
    }
}
