/*
 * Keeps the universal RPG product state and the playable dungeon state in step for actors, quest
 * targets, items and player vitals. Per-actor RPG states in productEngines are reconciled with
 * each foundation actor's health and RNG, and defeat feeds quest kill objectives and experience.
 * Quest actors are projected into, or removed from, both the live state and
 * activePersistentMapState, with MutationSequence bumped per batch. Item changes go through the
 * inventory transaction runtime against state.ItemRuntime first. SynchronizeProductProjection then
 * mirrors the committed result into state.Player and the dropped-item GameObjects tracked in
 * materializedDroppedWorldItems.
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
        /// <summary>
        /// Returns true only when the actor has an RPG state and condition identity 2 is active on
        /// it. A null actor, unbound engines or an actor with no RPG state all read as not
        /// suppressed.
        /// </summary>
        public bool ActorActionsSuppressed(ArenaPopulationActorRuntime actor)
        {
            if (actor == null || productEngines == null)
                return false;
            return productEngines.ActorRpgStates.TryGetValue(actor.FoundationState.StableInstanceId, out var magic)
                && ArenaConditionIdentityV01.HasActive(magic, 2);
        }

        /// <summary>
        /// The factory passed to Require builds a neutral state from the foundation actor: race,
        /// class, level, fatigue and magicka are zero, and health and RNG are copied. Whatever
        /// state comes back is then overwritten with current health, maximum health and actor type,
        /// so the foundation actor stays authoritative for those three fields.
        /// </summary>
        private ArenaGlobalRpgStateV01 ActorMagicState(ArenaPopulationActorRuntime actor)
        {
            if (productEngines == null || productRegistry == null)
                throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            var source = actor.FoundationState;
            var magic = ArenaUniversalActorMagicStateV02.Require(
                productEngines,
                source.StableInstanceId,
                () =>
                {
                    // Every attribute the registry lists starts at encoded 128. The recovery
                    // ceilings get their own dictionary copy, so later edits to the attributes do
                    // not move the ceilings.
                    var attributes = productRegistry.Attributes.ToDictionary(name => name, _ => (byte)128, StringComparer.Ordinal);
                    return new ArenaGlobalRpgStateV01
                    {
                        RaceId = 0,
                        ClassId = 0,
                        StoredLevel = 0,
                        AttributesEncoded = attributes,
                        AttributeRecoveryCeilingsEncoded = new Dictionary<string, byte>(attributes, StringComparer.Ordinal),
                        Derived = new ArenaDerivedStatsV01 { MaximumHealth = source.MaximumHealth },
                        Health = source.Health,
                        FatigueStored = 0,
                        Magicka = 0,
                        RngState = source.RngState,
                        RngConsumptionCount = source.RngConsumptionCount,
                        OriginalDynamicActorType = source.OriginalDynamicActorType
                    };
                });
            magic.Health = source.Health;
            magic.Derived.MaximumHealth = source.MaximumHealth;
            magic.OriginalDynamicActorType = source.OriginalDynamicActorType;
            return magic;
        }

        /// <summary>
        /// Reconciles each active actor that has an RPG state. For example, with runtime health 20
        /// and RPG health 15, ApplyPain(5) runs. With runtime 20, maximum 25 and RPG 30, health is
        /// raised to 25. Health is then written back to the RPG side, and RNG flows from the RPG
        /// side to the actor.
        /// </summary>
        private void SynchronizeMagicRecipients()
        {
            if (productEngines == null) return;
            foreach (var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>())
            {
                if (!productEngines.ActorRpgStates.TryGetValue(actor.StableInstanceId, out var magic)) continue;
                var runtime = actor.FoundationState;
                if (magic.Health < runtime.Health) actor.ApplyPain(runtime.Health - magic.Health);
                else if (magic.Health > runtime.Health) runtime.Health = Math.Min(runtime.MaximumHealth, magic.Health);
                // Runs after the health reconciliation, so it sees any state change made by
                // ApplyPain. It also runs on every pass for an actor that is already dead, so
                // AwardDefeatExperience is reached repeatedly.
                if (runtime.State == ArenaAiState.Dead)
                    AwardDefeatExperience(runtime);
                // Aligning both health values here means the next pass only reacts to new
                // differences.
                magic.Health = runtime.Health;
                // RNG flows from the RPG state to the actor, the opposite direction to health, so
                // rolls consumed on the RPG side carry over to the actor.
                runtime.RngState = magic.RngState;
                runtime.RngConsumptionCount = magic.RngConsumptionCount;
            }
        }

        /// <summary>
        /// First offers an uncommitted Kill objective to the quest handler with defeated set true.
        /// ObjectiveCommitted takes the handler's answer, so a refusal is retried on a later pass.
        /// Then, if product state is bound, it asks progression to award the defeat. Status shows
        /// the new level when the display level rose, otherwise the experience amount.
        /// </summary>
        private void AwardDefeatExperience(ArenaActorRuntimeStateV01 defeated)
        {
            // SingleOrDefault throws if two runtimes share the stable id.
            var runtime = actorRuntimes.SingleOrDefault(value => value != null && string.Equals(value.StableInstanceId, defeated.StableInstanceId, StringComparison.Ordinal));
            var binding = runtime?.GetComponent<ArenaQuestActorProductBindingV01>();
            if (binding != null && !binding.ObjectiveCommitted
                && binding.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.Kill
                && QuestActorInteractionHandler != null)
                binding.ObjectiveCommitted = QuestActorInteractionHandler(QuestActorInteraction(runtime, binding, true));
            if (productRegistry == null || productRpgState == null || productEngines == null)
                return;
            var result = ArenaUniversalProgressionRuntimeV02.AwardActorDefeat(
                productEngines, productRegistry, productRpgState,
                defeated.StableInstanceId, defeated.SourceExperienceReward);
            if (!result.Committed)
                return;
            Status = result.DisplayLevelAfter > result.DisplayLevelBefore
                ? $"LEVEL ADVANCED — LEVEL {result.DisplayLevelAfter}"
                : $"EXPERIENCE GAINED — {result.ExperienceAwarded}";
        }

        /// <summary>
        /// Projects a quest actor into the loaded map package and refreshes bindings. It adds the
        /// foundation state and a corpse container only if they are missing, then writes the
        /// blueprint, actor and corpse JSON into the persistent map state under one mutation.
        /// </summary>
        public ArenaPopulationActorRuntime ProjectQuestActor(ArenaQuestActorSpawnRequestV01 request)
        {
            if (request == null || activePopulationCompiler == null || activePersistentMapState == null || MapGenerator?.LoadedPackage == null)
                throw new InvalidOperationException("QUEST_ACTOR_ACTIVE_MAP_RUNTIME_REQUIRED");
            var actor = activePopulationCompiler.ProjectQuestActor(MapGenerator.LoadedPackage, request);
            RefreshActiveActorBindings();
            // Guards against adding the foundation state twice when the same actor is projected
            // again.
            if (!state.Actors.Any(value => string.Equals(value.StableInstanceId, actor.StableInstanceId, StringComparison.Ordinal)))
                state.Actors.Add(actor.FoundationState);
            // Corpse containers are keyed as the actor id plus ":corpse", the same key
            // ConsumeQuestActor removes.
            var corpse = state.ItemRuntime.Containers.SingleOrDefault(value =>
                string.Equals(value.StableInstanceId, actor.StableInstanceId + ":corpse", StringComparison.Ordinal));
            if (corpse == null)
            {
                corpse = RestoreOrCreateCorpseContainer(actor, activePersistentMapState, false);
                state.ItemRuntime.Containers.Add(corpse);
            }
            // Indexer assignment overwrites any earlier entries, so re-projecting an actor
            // replaces its persisted blueprint, state and corpse.
            activePersistentMapState.DynamicActorBlueprintById[actor.StableInstanceId] =
                JsonSerializer.Serialize(activePopulationCompiler.DynamicActorBlueprints[actor.StableInstanceId], PersistentMapJsonOptions);
            activePersistentMapState.ActorStateById[actor.StableInstanceId] = JsonSerializer.Serialize(actor.FoundationState, PersistentMapJsonOptions);
            activePersistentMapState.ContainerStateById[corpse.StableInstanceId] = JsonSerializer.Serialize(corpse, PersistentMapJsonOptions);
            // Three entries change, but the sequence moves by one.
            activePersistentMapState.MutationSequence++;
            // A newly projected actor takes on the current freeze state, so it does not run while
            // the simulation is frozen.
            actor.SetFrozen(SimulationFrozen);
            return actor;
        }

        /// <summary>
        /// Used for non-kill objectives. Nothing changes unless a handler exists, the objective is
        /// still open and the handler accepts. On acceptance the objective is marked committed and
        /// the actor is consumed. AcquireUnique reports a capture, and every other kind reports a
        /// rescue.
        /// </summary>
        private bool InteractWithQuestActor(ArenaPopulationActorRuntime actor, ArenaQuestActorProductBindingV01 binding)
        {
            if (QuestActorInteractionHandler == null || binding.ObjectiveCommitted)
                return false;
            if (!QuestActorInteractionHandler(QuestActorInteraction(actor, binding, false)))
                return false;
            binding.ObjectiveCommitted = true;
            ConsumeQuestActor(actor.StableInstanceId);
            Status = binding.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.AcquireUnique
                ? "QUEST TARGET CAPTURED — RETURN TO THE QUEST GIVER"
                : "QUEST TARGET RESCUED — RETURN TO THE QUEST GIVER";
            return true;
        }

        /// <summary>
        /// Builds the record passed to the quest handler. Defeated is true only on the kill path
        /// from AwardDefeatExperience.
        /// </summary>
        private ArenaQuestActorProductInteractionV01 QuestActorInteraction(
            ArenaPopulationActorRuntime actor,
            ArenaQuestActorProductBindingV01 binding,
            bool defeated) => new ArenaQuestActorProductInteractionV01
            {
                QuestId = binding.QuestId,
                SemanticActorId = binding.SemanticActorId,
                RuntimeStableActorId = actor.StableInstanceId,
                MapId = activeMapId,
                ObjectiveKind = binding.ObjectiveKind,
                Defeated = defeated
            };

        /// <summary>
        /// Removes every trace of a quest actor: its live state, its corpse container, its three
        /// persisted entries and its dynamic actor in the compiler. Then it bumps the mutation
        /// sequence and rebinds. It throws if the compiler had no such dynamic actor.
        /// </summary>
        private void ConsumeQuestActor(string stableInstanceId)
        {
            if (activePopulationCompiler == null || activePersistentMapState == null)
                throw new InvalidOperationException("QUEST_ACTOR_CONSUMPTION_RUNTIME_REQUIRED");
            state.Actors.RemoveAll(value => string.Equals(value.StableInstanceId, stableInstanceId, StringComparison.Ordinal));
            state.ItemRuntime.Containers.RemoveAll(value =>
                string.Equals(value.StableInstanceId, stableInstanceId + ":corpse", StringComparison.Ordinal));
            activePersistentMapState.DynamicActorBlueprintById.Remove(stableInstanceId);
            activePersistentMapState.ActorStateById.Remove(stableInstanceId);
            activePersistentMapState.ContainerStateById.Remove(stableInstanceId + ":corpse");
            if (!activePopulationCompiler.RemoveDynamicActor(stableInstanceId))
                throw new InvalidOperationException("QUEST_ACTOR_DYNAMIC_PREIMAGE_MISSING:" + stableInstanceId);
            activePersistentMapState.MutationSequence++;
            RefreshActiveActorBindings();
        }

        /// <summary>
        /// Permissions default to the product class and race ids as strings, or empty strings
        /// without product state. For a session generation G1 and sequence 4, a drop gets
        /// transaction id "PRODUCT:G1:5:DropToCurrentWorld" and owner "PLAYER-DROP:&lt;map
        /// generation&gt;:5". The runtime is expected to advance the sequence on commit.
        /// </summary>
        public ArenaItemTransactionResultV01 ExecuteProductItemTransaction(ArenaItemTransactionKindV01 kind, string itemInstanceId, int amount = 0, IArenaEquipmentPermissionAuthorityV01 permissionAuthority = null)
        {
            var permissions = permissionAuthority ?? new ArenaDefinitionEquipmentPermissionAuthorityV01
            {
                ClassId = productRpgState?.ClassId.ToString() ?? "",
                RaceId = productRpgState?.RaceId.ToString() ?? ""
            };
            // Only drops are pre-checked. If the id is not in the inventory, this stays null and
            // the transaction runtime judges the request.
            var droppedSource = kind == ArenaItemTransactionKindV01.DropToCurrentWorld
                ? state.ItemRuntime.Inventory.Items.FirstOrDefault(item => item.ItemInstanceId == itemInstanceId)
                : null;
            // Refusing before Execute leaves the inventory untouched when no world presentation
            // could be built for the item.
            if (droppedSource != null && !CanMaterializeDroppedItem(droppedSource))
                return new ArenaItemTransactionResultV01(kind.ToString(), false, "DROP_PRESENTATION_AUTHORITY_UNRESOLVED", "");
            var transactions = new ArenaInventoryTransactionRuntimeV01(itemCatalog, permissions);
            var transactionId = $"PRODUCT:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}:{kind}";
            var result = transactions.Execute(state.ItemRuntime, new ArenaItemTransactionRequestV01
            {
                TransactionId = transactionId,
                Kind = kind,
                ItemInstanceId = itemInstanceId,
                Amount = amount,
                OwnerInstanceId = kind == ArenaItemTransactionKindV01.DropToCurrentWorld ? "PLAYER-DROP:" + state.ItemRuntime.MapGenerationId + ":" + (state.ItemRuntime.TransactionSequence + 1) : ""
            });
            if (result.Committed)
            {
                // The committed drop is taken as the last uncollected PLAYER_DROP world item.
                var dropped = kind == ArenaItemTransactionKindV01.DropToCurrentWorld
                    ? state.ItemRuntime.WorldItems.LastOrDefault(x => x.SourceRecord == "PLAYER_DROP" && !x.Collected)
                    : null;
                if (dropped != null)
                {
                    dropped.WorldGenerationId = state.ItemRuntime.WorldGenerationId;
                    dropped.MapGenerationId = state.ItemRuntime.MapGenerationId;
                    dropped.MapId = activeMapId;
                    dropped.LevelId = activeLevelId;
                    // The player's planar Y becomes the world item's Z.
                    dropped.X = state.Player.Position.X;
                    dropped.Z = state.Player.Position.Y;
                    // Mirrors the drop into the legacy world-item list once per stable id.
                    if (!state.WorldItems.Any(item => item.StableInstanceId == dropped.StableInstanceId))
                        state.WorldItems.Add(new ArenaWorldItemStateV01
                        {
                            StableInstanceId = dropped.StableInstanceId,
                            ItemId = dropped.Item.ItemDefinitionId,
                            Quantity = dropped.Item.Quantity,
                            Condition = dropped.Item.CurrentCondition
                        });
                    MaterializeDroppedWorldItem(dropped);
                }
                // Runs after any commit, not only drops, so player inventory and weapon stay in
                // step with the item runtime.
                SynchronizeProductProjection();
            }
            return result;
        }

        /// <summary>
        /// Only weapon, armor, miscellaneous and chemistry items can be dropped visibly. A template
        /// interaction from DroppedEquipmentSourceRecord must also exist that is not itself a
        /// PLAYER_DROP__ clone.
        /// </summary>
        private bool CanMaterializeDroppedItem(ArenaItemInstanceV01 item)
        {
            var family = itemCatalog.Require(item.ItemDefinitionId).Family;
            if (family != ArenaItemFamilyV01.Weapon
                && family != ArenaItemFamilyV01.Armor
                && family != ArenaItemFamilyV01.MiscellaneousInventory
                && family != ArenaItemFamilyV01.Chemistry)
                return false;
            return ActivePopulationComponents<ArenaPopulationInteractionRuntime>().Any(interaction =>
                interaction.SourceRecordId == DroppedEquipmentSourceRecord
                && !interaction.gameObject.name.StartsWith("PLAYER_DROP__", StringComparison.Ordinal));
        }

        /// <summary>
        /// Clones the template interaction under the same parent and places it at the drop's arena
        /// X/Z, keeping the template's map-local height. The clone is turned into an item pickup
        /// and registered by stable id, so repeat calls for the same drop do nothing.
        /// </summary>
        private void MaterializeDroppedWorldItem(ArenaWorldItemInstanceV01 dropped)
        {
            if (dropped.Collected || materializedDroppedWorldItems.ContainsKey(dropped.StableInstanceId))
                return;
            var source = ActivePopulationComponents<ArenaPopulationInteractionRuntime>().FirstOrDefault(interaction =>
                interaction.SourceRecordId == DroppedEquipmentSourceRecord
                && !interaction.gameObject.name.StartsWith("PLAYER_DROP__", StringComparison.Ordinal));
            if (source == null)
                throw new InvalidOperationException("DROPPED_EQUIPMENT_SOURCE_PRESENTATION_MISSING");
            var clone = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
            // The name prefix marks clones so the template search skips them.
            clone.name = "PLAYER_DROP__" + dropped.StableInstanceId;
            clone.transform.position = ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityWorldPreservingMapLocalY(RequireCoordinateMapRoot(), dropped.X, dropped.Z, source.transform.position);
            var runtime = clone.GetComponent<ArenaPopulationInteractionRuntime>();
            runtime.StableInstanceId = dropped.StableInstanceId;
            runtime.SourceRecordId = DroppedEquipmentSourceRecord;
            runtime.Kind = ArenaPopulationInteractionKind.FixedItem;
            runtime.InventoryBackendPresent = true;
            runtime.ItemId = dropped.Item.ItemDefinitionId;
            runtime.LootAuthorityStatus = "SOURCE_PROVEN_PLAYER_DROP_PRESENTATION";
            runtime.LootTableReference = "";
            runtime.IsEmpty = false;
            runtime.Consumed = false;
            runtime.LastInteraction = "";
            if (clone.GetComponent<Collider>() == null)
                clone.AddComponent<BoxCollider>();
            // Instantiate copies the template's active flag, so the clone is activated explicitly.
            clone.SetActive(true);
            materializedDroppedWorldItems.Add(dropped.StableInstanceId, clone);
        }

        /// <summary>
        /// Destroys every tracked clone, then re-creates only the uncollected player drops from the
        /// current world and map generation. Deactivating first hides a clone at once, because
        /// Unity's Destroy takes effect only at the end of the frame.
        /// </summary>
        private void RebuildDroppedWorldPresentation()
        {
            foreach (var existing in materializedDroppedWorldItems.Values)
                if (existing != null)
                {
                    existing.SetActive(false);
                    UnityEngine.Object.Destroy(existing);
                }
            materializedDroppedWorldItems.Clear();
            foreach (var dropped in state.ItemRuntime.WorldItems.Where(item =>
                item.SourceRecord == "PLAYER_DROP" && !item.Collected
                && item.WorldGenerationId == state.ItemRuntime.WorldGenerationId
                && item.MapGenerationId == state.ItemRuntime.MapGenerationId))
                MaterializeDroppedWorldItem(dropped);
        }

        /// <summary>
        /// Pushes item runtime state into the RPG state when present, then rebuilds the player's
        /// inventory stacks. It resolves the weapon slot to a definition id, or an empty string
        /// when the slot is empty. First throws if the equipped instance is missing from the
        /// inventory. A changed weapon id unequips the weapon state and hides the viewmodel.
        /// </summary>
        public void SynchronizeProductProjection()
        {
            var before = state.Player.EquippedWeaponId;
            if (productRpgState != null)
                ArenaItemUnityAdapterV01.ProjectToAcceptedRpg(state.ItemRuntime, itemCatalog, productRpgState);
            state.Player.Inventory = state.ItemRuntime.Inventory.Items.Select(item => new ArenaInventoryStackV01
            {
                ItemId = item.ItemDefinitionId,
                Quantity = item.Quantity,
                Condition = item.CurrentCondition
            }).ToList();
            state.ItemRuntime.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.Weapon, out var weaponInstance);
            state.Player.EquippedWeaponId = weaponInstance == null ? "" : state.ItemRuntime.Inventory.Items.First(x => x.ItemInstanceId == weaponInstance).ItemDefinitionId;
            if (!string.Equals(before, state.Player.EquippedWeaponId, StringComparison.Ordinal))
            { state.Player.WeaponState = ArenaWeaponState.Unequipped; Viewmodel?.Hide(state.Player.EquippedWeaponId); }
        }

        /// <summary>
        /// Copies player vitals into the RPG state, the reverse of
        /// ProjectCanonicalVitalsToPlayable.
        /// </summary>
        public void SynchronizeCanonicalVitals()
        {
            if (productRpgState == null)
                return;
            productRpgState.Health = state.Player.Health;
            productRpgState.Magicka = state.Player.Magicka;
            productRpgState.FatigueStored = state.Player.Fatigue;
        }

        // Accepted lifecycle synchronization projects exact RPG integers into
        // presentation state. It never invents or restores a player's health,
        // Magicka, or Fatigue.
        public void RefreshCanonicalVitalsFromRpg() => ProjectCanonicalVitalsToPlayable();

        /// <summary>
        /// Copies RPG maxima and current vitals onto the player. Alive follows health alone, so RPG
        /// health 0 marks the player dead.
        /// </summary>
        private void ProjectCanonicalVitalsToPlayable()
        {
            if (productRpgState == null)
                return;
            state.Player.MaximumHealth = productRpgState.Derived.MaximumHealth;
            state.Player.Health = productRpgState.Health;
            state.Player.MaximumMagicka = productRpgState.Derived.MaximumMagicka;
            state.Player.Magicka = productRpgState.Magicka;
            state.Player.MaximumFatigue = productRpgState.Derived.MaximumFatigueStored;
            state.Player.Fatigue = productRpgState.FatigueStored;
            state.Player.Alive = productRpgState.Health > 0;
        }

        /// <summary>
        /// Needs positive damage, product state, an equipped weapon, an integer condition and a
        /// matching RPG item. The quality fallback is an explicit quality below 8, otherwise the
        /// material index. For example, no explicit quality and "Elven" give 3, and an unknown
        /// material gives 1. The transaction amount is the condition delta: before 40 and after 35
        /// gives -5.
        /// </summary>
        private void CommitEquippedWeaponConditionLoss(int damage)
        {
            if (productRpgState == null || damage <= 0
                || !state.ItemRuntime.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.Weapon, out var instanceId))
                return;
            var item = state.ItemRuntime.Inventory.Items.SingleOrDefault(value => value.ItemInstanceId == instanceId);
            var rpgItem = productRpgState.Items.SingleOrDefault(value => value.StableInstanceId == instanceId);
            if (item?.CurrentCondition is not int before || rpgItem == null)
                return;
            var definition = itemCatalog.Require(item.ItemDefinitionId);
            var fallback = rpgItem.ExplicitQualityId is byte explicitQuality && explicitQuality < 8 ? explicitQuality : definition.Material.ToUpperInvariant() switch
            {
                "IRON" => 0,
                "STEEL" => 1,
                "SILVER" => 2,
                "ELVEN" => 3,
                "DWARVEN" => 4,
                "MITHRIL" => 5,
                "ADAMANTIUM" => 6,
                "EBONY" => 7,
                _ => 1
            };
            // The artifact flag is true whenever the RPG item carries an artifact id.
            var after = ArenaEquipmentRuntimeV01.ApplyConditionLoss(rpgItem, damage, fallback, rpgItem.ArtifactId != null, false);
            var permissions = new ArenaDefinitionEquipmentPermissionAuthorityV01();
            var transactions = new ArenaInventoryTransactionRuntimeV01(itemCatalog, permissions);
            var identity = $"WEAPON-CONDITION:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}";
            transactions.Execute(state.ItemRuntime, new ArenaItemTransactionRequestV01
            {
                TransactionId = identity,
                Kind = ArenaItemTransactionKindV01.SetCondition,
                ItemInstanceId = instanceId,
                Amount = after - before
            });
            // At condition 0 the weapon is treated as broken: projection is refreshed, then the
            // weapon state and viewmodel are forced to unequipped, whether or not the weapon id
            // changed.
            if (after == 0)
            {
                SynchronizeProductProjection();
                state.Player.WeaponState = ArenaWeaponState.Unequipped;
                Viewmodel?.Hide("");
                Status = "WEAPON BROKEN";
            }
        }
    }
}
