/*
 * Runs the magic side of the playable dungeon: potion use, spell projectile launch and impact,
 * per-actor magic state, and the rewards and quest records that follow a defeat or a quest spawn.
 * A potion use snapshots the caster's RNG, consumes one unit through an inventory transaction and
 * restores the RNG if that transaction does not commit. A projectile impact first checks that the
 * flight still belongs to the current caster state, map generation and map id, then resolves the
 * prepared cast against one actor or a list of area candidates. SynchronizeMagicRecipients then
 * copies each actor's magic health back onto its population actor, applying pain, healing or
 * defeat experience. Per-actor magic states live in productEngines.ActorRpgStates keyed by
 * StableInstanceId, and ActorMagicState refreshes them from foundation state on each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Presentation begins before the inventory transaction, so the caster's RNG state and
        /// count are snapshotted first; a transaction that does not commit rolls them back and
        /// leaves no trace of the presentation's RNG use.
        /// </summary>
        private ArenaMagicItemUseResultV01 UseProductPotion(ArenaItemInstanceV01 canonical, ArenaItemDefinitionV01 definition)
        {
            var effectId = ArenaSourceEquipmentLootCompilerV01.OriginalPotionEffectId(definition.OriginalItemId);
            var spell = ArenaEquipmentRuntimeV01.RequirePotionSpell(productRegistry, effectId);
            var effectRngState = productRpgState.RngState;
            var effectRngConsumptionCount = productRpgState.RngConsumptionCount;
            // A null spell from RequirePotionSpell skips presentation but still lets the potion be
            // consumed and its effect applied.
            if (spell is not null) BeginSourceSpellPresentation(spell);
            // The transaction id pairs the session generation with the next sequence number, so
            // generation 4 at sequence 9 yields "POTION:4:10"; Amount 1 consumes a single unit.
            var result = new ArenaInventoryTransactionRuntimeV01(itemCatalog, new ArenaDefinitionEquipmentPermissionAuthorityV01()).Execute(state.ItemRuntime, new()
            {
                TransactionId = $"POTION:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}",
                Kind = ArenaItemTransactionKindV01.ConsumeMagicItem,
                ItemInstanceId = canonical.ItemInstanceId,
                Amount = 1,
            });
            // A rejected transaction restores both RNG fields and returns a non-committed result
            // that carries the transaction's code and no effect.
            if (!result.Committed) { productRpgState.RngState = effectRngState; productRpgState.RngConsumptionCount = effectRngConsumptionCount; return new ArenaMagicItemUseResultV01(false, false, 0, 0, null, result.Code); }
            // Any pending door spell is cleared before the potion effect is applied.
            productRpgState.PendingDoorSpell = null;
            var outcome = ArenaEquipmentRuntimeV01.ApplyPotionEffect(productRegistry, productRpgState, effectId);
            // The effect mutates productRpgState, so the product projection and the playable
            // vitals are refreshed before returning.
            SynchronizeProductProjection();
            ProjectCanonicalVitalsToPlayable();
            // ItemRemoved is true only when no inventory item keeps this instance id, so a stack
            // with units left reports false.
            return outcome with { ItemRemoved = !state.ItemRuntime.Inventory.Items.Any(item => item.ItemInstanceId == canonical.ItemInstanceId) };
        }

        /// <summary>
        /// Both conditions must hold: bit 0x80 set in BehaviorFlagsLow and at least one active
        /// effect whose EffectId is 17; either alone gives false.
        /// </summary>
        private static bool HasWanderlight(ArenaSpellDefinitionV01 spell) =>
            (spell.BehaviorFlagsLow & 0x80) != 0 && spell.Effects.Any(effect => effect.Active && effect.EffectId == 17);

        /// <summary>
        /// Throws instead of returning false, so a missing VFX host, a missing camera or a refused
        /// launch is treated as an error after preflight; release audio plays only after a
        /// successful launch.
        /// </summary>
        private void LaunchWanderlight(ushort radiusSourceUnits)
        {
            if (SpellVfx == null || playerCamera == null ||
                !SpellVfx.LaunchWanderlight(
                    radiusSourceUnits,
                    playerCamera.transform.position,
                    playerCamera.transform.forward,
                    PlayerCollisionRoot()))
                throw new InvalidOperationException("WANDERLIGHT_LAUNCH_FAILED_AFTER_PREFLIGHT");
            EmitSpellAudio("SPELL_PROJECTILE_RELEASE");
        }

        /// <summary>
        /// Requires bound product state; the family index is taken from productRpgState for the
        /// spell's element and returned, so the caller can hand it to LaunchSpellProjectile.
        /// </summary>
        private int BeginSourceSpellPresentation(ArenaSpellDefinitionV01 spell)
        {
            if (productRpgState is null) throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            var familyIndex = ArenaSpellPresentationAuthorityV01.ConsumeFamilyIndex(spell.Element, productRpgState);
            PlaySpellCastPresentation(spell.Element);
            return familyIndex;
        }

        /// <summary>
        /// Returns false without audio when the VFX host or camera is missing or the launch is
        /// refused; the projectile starts at the camera along its forward vector, and impactHandler
        /// is passed through to the VFX layer.
        /// </summary>
        private bool LaunchSpellProjectile(int familyIndex, Action<ArenaSpellVfxImpactV01> impactHandler)
        {
            if (SpellVfx == null || playerCamera == null) return false;
            var launched = SpellVfx.LaunchProjectile(
                familyIndex,
                playerCamera.transform.position,
                playerCamera.transform.forward,
                12.0f,
                PlayerCollisionRoot(),
                impactHandler);
            if (launched) EmitSpellAudio("SPELL_PROJECTILE_RELEASE");
            return launched;
        }

        /// <summary>
        /// Single-target impact: impact audio always plays, but only a flight still current for
        /// this caster, generation and map resolves. The recipient is the population actor found
        /// above the hit collider.
        /// </summary>
        private void ResolveSingleSpellProjectileImpact(
            ArenaGlobalRpgRegistryV01 flightRegistry,
            ArenaGlobalRpgStateV01 flightCaster,
            ArenaSpellDefinitionV01 spell,
            ArenaPreparedCastV01 prepared,
            long flightGeneration,
            string flightMapId,
            ArenaSpellVfxImpactV01 impact)
        {
            EmitSpellAudio("SPELL_PROJECTILE_IMPACT");
            // A flight that outlived a map change, a reload or a rebinding of productRpgState
            // resolves nothing.
            if (!IsCurrentSpellFlight(flightCaster, flightGeneration, flightMapId)) return;
            var target = impact.Collider?.GetComponentInParent<ArenaPopulationActorRuntime>();
            // A miss, a deactivated actor or a dead actor only sets the status; no cast is
            // resolved and no RNG or health changes.
            if (target == null || !target.gameObject.activeInHierarchy || !target.FoundationState.Alive)
            {
                Status = "SPELL IMPACT — NO RECIPIENT";
                return;
            }
            // The prepared cast captured at launch is resolved against the target's magic state,
            // which ActorMagicState first refreshes from the actor's live health and level.
            var result = ArenaMagicRuntimeV01.ResolvePreparedCast(
                flightRegistry,
                flightCaster,
                spell,
                ActorMagicState(target),
                prepared);
            // The magic result is written back to the population actors before the player's
            // vitals, because recipients may have taken damage or been defeated.
            SynchronizeMagicRecipients();
            ProjectCanonicalVitalsToPlayable();
            Status = "SPELL IMPACT — " + result.Resolution.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Area impact: same flight guard as the single-target path, but the cast is resolved at
        /// the impact point against every area candidate, the caster included.
        /// </summary>
        private void ResolveAreaSpellProjectileImpact(
            ArenaGlobalRpgRegistryV01 flightRegistry,
            ArenaGlobalRpgStateV01 flightCaster,
            ArenaSpellDefinitionV01 spell,
            ArenaPreparedCastV01 prepared,
            long flightGeneration,
            string flightMapId,
            ArenaSpellVfxImpactV01 impact)
        {
            EmitSpellAudio("SPELL_PROJECTILE_IMPACT");
            if (!IsCurrentSpellFlight(flightCaster, flightGeneration, flightMapId)) return;
            // The Unity impact position is converted to arena units and truncated to ushort for
            // the area resolver.
            var coords = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(RequireCoordinateMapRoot(), impact.Position);
            var result = ArenaMagicRuntimeV01.ResolvePreparedAreaCast(
                flightRegistry,
                flightCaster,
                spell,
                (ushort)coords.X,
                (ushort)coords.Y,
                MagicAreaCandidates(),
                prepared);
            SynchronizeMagicRecipients();
            ProjectCanonicalVitalsToPlayable();
            Status = "AREA SPELL IMPACT — " + result.Resolution.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// All three checks must pass: the same caster object by reference, not by value, the same
        /// map generation, and an ordinal match on the map id.
        /// </summary>
        private bool IsCurrentSpellFlight(
            ArenaGlobalRpgStateV01 flightCaster,
            long flightGeneration,
            string flightMapId) =>
            ReferenceEquals(productRpgState, flightCaster) &&
            state.ItemRuntime.MapGenerationId == flightGeneration &&
            string.Equals(activeMapId, flightMapId, StringComparison.Ordinal);

        /// <summary>
        /// Requires bound product state. The player comes first and is flagged as caster, followed
        /// by every active, alive population actor; positions are truncated to ushort, like the
        /// impact coordinates.
        /// </summary>
        private List<ArenaAreaActorV01> MagicAreaCandidates()
        {
            if (productRpgState is null) throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            var candidates = new List<ArenaAreaActorV01>
            {
                new(productRpgState, (ushort)state.Player.Position.X, (ushort)state.Player.Position.Y, caster: true, sourceRoster: true)
            };
            foreach (var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>().Where(actor => actor.gameObject.activeInHierarchy && actor.FoundationState.Alive))
                candidates.Add(new ArenaAreaActorV01(ActorMagicState(actor), (ushort)actor.FoundationState.Position.X, (ushort)actor.FoundationState.Position.Y, sourceRoster: true, originalDynamicActorType: actor.FoundationState.OriginalDynamicActorType));
            return candidates;
        }

        /// <summary>
        /// With no subscribed handler the audio event is dropped.
        /// </summary>
        private void EmitSpellAudio(string eventId) => SpellAudioEventHandler?.Invoke(eventId);

        /// <summary>Read-only immutable projection of canonical magic condition state.</summary>
        public ArenaGameplayStatusProjectionV02 CurrentGameplayStatus()
        {
            // Throws while product state is unbound instead of returning an empty projection.
            if (productRpgState is null) throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            return ArenaGameplayStatusProductProjectionV02.Project(productRpgState);
        }

        /// <summary>Original GET_ACTOR_VALUE projection: raw source actor value plus intrinsic StatMod and caused increments minus decrements, clamped to byte.</summary>
        public byte EffectiveActorAttribute(ArenaPopulationActorRuntime actor, string attribute, byte sourceValue)
        {
            // Falls back to the raw source value when engines are unbound, the actor has no magic
            // state, or either dictionary lacks the attribute.
            if (productEngines is null || !productEngines.ActorRpgStates.TryGetValue(actor.StableInstanceId, out var state) ||
                !state.AttributesEncoded.TryGetValue(attribute, out var increase) ||
                !state.AttributeRecoveryCeilingsEncoded.TryGetValue(attribute, out var decrease)) return sourceValue;
            // The sum is clamped to a byte: source 50 plus 30 minus 10 gives 70, and source 250
            // plus 20 minus 0 gives 270, which clamps to 255.
            return (byte)Math.Clamp(sourceValue + increase - decrease, 0, byte.MaxValue);
        }

        /// <summary>Original chameleon invisibility and calm states suppress derived IDLE/COMBAT action only.</summary>
        public bool ActorActionsSuppressed(ArenaPopulationActorRuntime actor)
        {
            // The secondary-weapon suppression is checked against world minutes before the actor's
            // magic state; an actor with no magic state counts as suppressed only through that
            // first check.
            if (actor == null) return false;
            if (ArenaOriginalVolendrungSecondaryRuntimeV01.SuppressesActions(actor.FoundationState, canonicalWorldMinutes)) return true;
            if (productEngines is null) return false;
            return productEngines.ActorRpgStates.TryGetValue(actor.FoundationState.StableInstanceId, out var state) &&
                ArenaConditionIdentityV01.HasActive(state, 2);
        }

        /// <summary>Applies original WEAPONPOISON/WEAPONMAGIC rider messages after physical impact validation.</summary>
        private void ApplyVolendrungSecondaryConsequences(IReadOnlyList<ArenaPlayerAttackImpactV01> impacts)
        {
            // Nothing happens unless the equipped weapon matches exactly one unbroken equipped
            // item with ArtifactId 136 and no unbroken equipped item with ArtifactId 133 exists;
            // SingleOrDefault throws if two items match the weapon.
            if (productRpgState is null || impacts.Count == 0 ||
                !state.ItemRuntime.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.Weapon, out var equippedInstanceId) ||
                productRpgState.Items.SingleOrDefault(item => item.StableInstanceId == equippedInstanceId && item.ArtifactId == 136 && item.Equipped && !item.Broken) is null ||
                productRpgState.Items.Any(item => item.ArtifactId == 133 && item.Equipped && !item.Broken)) return;
            // A missing Willpower entry reads as 0.
            var willpower = productRpgState.AttributesEncoded.GetValueOrDefault("Willpower");
            foreach (var impact in impacts)
            {
                // Misses and impacts blocked by material get no rider.
                if (!impact.HitRollPassed || impact.PhysicalMaterialBlocked) continue;
                var actor = actorRuntimes.SingleOrDefault(actor => actor != null && string.Equals(actor.FoundationState.StableInstanceId, impact.Target.StableInstanceId, StringComparison.Ordinal));
                if (actor == null) continue;
                // A negative SourceRaceId marks a class actor; other actors are skipped unless
                // their class id lies in 0..17.
                var isClassActor = actor.SourceRaceId < 0;
                if (!isClassActor && (actor.SourceOriginalClassId is < 0 or > 17)) continue;
                // Class actors pass code 0; the others pass their full class code, and the checked
                // byte cast throws if that code exceeds 255.
                if (!ArenaOriginalVolendrungSecondaryRuntimeV01.IsTargetEligible(
                        isClassActor ? (byte)0 : checked((byte)ArenaHumanoidPresentationResolverV01.FullClassCode(actor.SourceOriginalClassId)),
                        isClassActor))
                    continue;
                // The roll is NextUInt16() % 100, which always lies in 0..99, and one roll is
                // drawn per eligible impact.
                var outcome = ArenaOriginalVolendrungSecondaryRuntimeV01.Resolve(
                    impact.Target, willpower, canonicalWorldMinutes, rng.NextUInt16() % 100);
                // A successful proc whose condition loss fails to commit stops the remaining
                // impacts; a successful commit continues the loop.
                if (outcome.ProcSucceeded && !CommitVolendrungSpecialConditionLoss(equippedInstanceId)) return;
            }
        }

        /// <summary>
        /// Requires bound engines and registry; the lambda passed to Require builds a state from
        /// the actor's source data, and the lines after it refresh level, health, maximum health
        /// and actor type on every call.
        /// </summary>
        private ArenaGlobalRpgStateV01 ActorMagicState(ArenaPopulationActorRuntime actor)
        {
            if (productEngines is null || productRegistry is null) throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            var source = actor.FoundationState;
            var state = ArenaUniversalActorMagicStateV02.Require(productEngines, source.StableInstanceId, () =>
            {
                // Actors that carry the V02 humanoid generation profile get a generated combat
                // profile instead of the default creature state below.
                if (actor.SourceHumanoidGenerationInputs is { GenerationProfileId: "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V02" } inputs)
                {
                    var profile = ArenaHumanoidCombatProfileGeneratorV01.Generate(source.StableInstanceId, inputs.OriginalClassId, inputs.SourceActorLevel, inputs.RngPrestate, inputs.LevelAuthority, inputs.GenerationProfileId);
                    return ArenaUniversalActorMagicStateV02.CreateHumanoid(profile, source);
                }
                // Every registry attribute starts at 128; Agility and Speed are then overwritten,
                // and Willpower only when the source provides it.
                var attributes = productRegistry.Attributes.ToDictionary(name => name, _ => (byte)128, StringComparer.Ordinal);
                attributes["Agility"] = actor.SourceAgilityRaw;
                attributes["Speed"] = actor.SourceSpeedRaw;
                if (actor.SourceWillpowerRaw is { } creatureWillpower) attributes["Willpower"] = creatureWillpower;
                return new()
                {
                    RaceId = 0,
                    ClassId = 0,
                    StoredLevel = actor.SourceOriginalClassId >= 0 ? actor.SourceLevelRaw : checked((byte)Math.Max(0, actor.SourceLevelRaw - 1)),
                    AttributesEncoded = attributes,
                    AttributeRecoveryCeilingsEncoded = new(attributes, StringComparer.Ordinal),
                    Derived = new() { MaximumHealth = source.MaximumHealth },
                    Health = source.Health,
                    FatigueStored = 0,
                    Magicka = 0,
                    RngState = source.RngState,
                    RngConsumptionCount = source.RngConsumptionCount,
                    OriginalDynamicActorType = source.OriginalDynamicActorType
                };
            });
            // Health and the other fields are re-read on each call, so damage from physical combat
            // is visible before a cast resolves.
            if (actor.SourceOriginalClassId >= 0) state.StoredLevel = actor.SourceLevelRaw;
            state.Health = source.Health;
            state.Derived.MaximumHealth = source.MaximumHealth;
            state.OriginalDynamicActorType = source.OriginalDynamicActorType;
            return state;
        }

        private void SynchronizePhysicalRecipientHealth(ArenaActorRuntimeStateV01 target)
        {
            // Only an existing magic state is updated; an actor without one gets no state from
            // this call.
            if (productEngines is null || !productEngines.ActorRpgStates.TryGetValue(target.StableInstanceId, out var state)) return;
            // Physical combat writes the source-native current Health value. Keep this
            // per-actor mirror synchronized so a later full magic/RPG write-back cannot
            // duplicate already-resolved damage.
            state.Health = target.Health;
            state.Derived.MaximumHealth = target.MaximumHealth;
        }

        /// <summary>
        /// For each active actor with a magic state, that state's health is reconciled with the
        /// actor's: magic health below the actor's health applies pain for the difference, and
        /// magic health above it heals.
        /// </summary>
        private void SynchronizeMagicRecipients()
        {
            if (productEngines is null) return;
            foreach (var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>())
            {
                if (!productEngines.ActorRpgStates.TryGetValue(actor.StableInstanceId, out var magic)) continue;
                var source = actor.FoundationState;
                var damaged = magic.Health < source.Health;
                // Source 40 and magic 25 apply 15 pain; source 40, magic 60 and maximum 50 heal to
                // 50.
                if (damaged) actor.ApplyMagicalPain(source.Health - magic.Health);
                else if (magic.Health > source.Health) source.Health = Math.Min(source.MaximumHealth, magic.Health);
                // Health, maximum health and the RNG fields are then mirrored, so the next cast
                // and the actor's own rolls start from the same state.
                magic.Health = source.Health;
                magic.Derived.MaximumHealth = source.MaximumHealth;
                source.RngState = magic.RngState;
                source.RngConsumptionCount = magic.RngConsumptionCount;
                // A dead actor earns defeat experience unless it was damaged here and captured as
                // a quest actor; undamaged actors skip the capture attempt.
                if ((!damaged || !TryCaptureQuestActorAfterDamage(source)) && source.State == ArenaAiState.Dead) AwardDefeatExperience(source);
            }
        }

        private void GrantCreatureDefeatKey(ArenaActorRuntimeStateV01 creature)
        {
            // The granted flag is set only after a key is actually added, so a creature without a
            // key or one the player cannot take may be retried later.
            if (creature.Alive || creature.SourceDefeatKeyGranted) return;
            var map = MapGenerator?.LoadedPackage;
            if (map is null) return;
            var stableId = creature.StableInstanceId;
            var key = ArenaPopulationCompilerV02.ResolveCreatureDefeatKey(map, stableId);
            if (!key.HasValue || !state.Player.CanAddDoorKey(key.Value)) return;
            state.Player.AddDoorKey(key.Value);
            creature.SourceDefeatKeyGranted = true;
        }

        /// <summary>
        /// Order matters: the defeat key first, then the quest objective, then progression; the key
        /// and quest steps still run when product state is unbound.
        /// </summary>
        private void AwardDefeatExperience(ArenaActorRuntimeStateV01 defeated)
        {
            GrantCreatureDefeatKey(defeated);
            var actor = actorRuntimes.SingleOrDefault(value => value != null && string.Equals(value.StableInstanceId, defeated.StableInstanceId, StringComparison.Ordinal));
            var quest = actor?.GetComponent<ArenaQuestActorProductBindingV01>();
            // The objective is marked committed only when the handler returns true, so a rejected
            // interaction can be offered again.
            if (quest != null && !quest.ObjectiveCommitted && quest.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.DefeatRequestedPerson && QuestActorInteractionHandler is not null)
                quest.ObjectiveCommitted = QuestActorInteractionHandler(QuestActorInteraction(actor, quest, true, false));
            if (productRegistry is null || productRpgState is null || productEngines is null) return;
            // Actors that revive after knockdown and have a positive defeat sequence settle under
            // a distinct id per sequence, such as "A1:ORIGINAL-DEFEAT:2"; all others pass null.
            var alternateSettlementId = ArenaOriginalMonsterRegenerationRuntimeV01.RevivesAfterKnockdown(defeated.OriginalDynamicActorType) && defeated.OriginalRegenerationDefeatSequence > 0
                ? $"{defeated.StableInstanceId}:ORIGINAL-DEFEAT:{defeated.OriginalRegenerationDefeatSequence}"
                : null;
            var result = ArenaUniversalProgressionRuntimeV02.AwardActorDefeat(productEngines, productRegistry, productRpgState, defeated.StableInstanceId, defeated.SourceExperienceReward, alternateSettlementId);
            if (!result.Committed) return;
            // A rise in display level takes priority over the experience message.
            Status = result.DisplayLevelAfter > result.DisplayLevelBefore
                ? $"LEVEL ADVANCED — LEVEL {result.DisplayLevelAfter}"
                : $"EXPERIENCE GAINED — {result.ExperienceAwarded}";
        }

        /// <summary>
        /// Requires an active map runtime and a non-null request. The player's stored level, or
        /// null, is passed to the compiler, then the actor, its corpse container and their JSON
        /// snapshots are registered in the persistent map state.
        /// </summary>
        public ArenaPopulationActorRuntime ProjectQuestActor(ArenaQuestActorSpawnRequestV01 request)
        {
            if (request is null || activePopulationCompiler == null || activePersistentMapState is null || MapGenerator?.LoadedPackage is null)
                throw new InvalidOperationException("QUEST_ACTOR_ACTIVE_MAP_RUNTIME_REQUIRED");
            var actor = activePopulationCompiler.ProjectQuestActor(MapGenerator.LoadedPackage, request, productRpgState?.StoredLevel);
            RefreshActiveActorBindings();
            // The foundation state is appended only if no actor with this id is present, so a
            // repeated projection does not duplicate it.
            if (!state.Actors.Any(value => string.Equals(value.StableInstanceId, actor.StableInstanceId, StringComparison.Ordinal))) state.Actors.Add(actor.FoundationState);
            var container = state.ItemRuntime.Containers.SingleOrDefault(value => string.Equals(value.StableInstanceId, actor.StableInstanceId + ":corpse", StringComparison.Ordinal));
            if (container is null)
            {
                // A generated corpse belongs to its actor before a load save is
                // first reached. Restore a corresponding persisted container
                // instead of replacing it with an empty projection-time shell.
                container = RestoreOrCreateCorpseContainer(actor, activePersistentMapState, false);
                state.ItemRuntime.Containers.Add(container);
            }
            // Blueprint, actor state and container are stored as JSON under their ids, and
            // MutationSequence rises once for the whole batch.
            activePersistentMapState.DynamicActorBlueprintById[actor.StableInstanceId] = JsonSerializer.Serialize(activePopulationCompiler.DynamicActorBlueprints[actor.StableInstanceId], PersistentMapJsonOptions);
            activePersistentMapState.ActorStateById[actor.StableInstanceId] = JsonSerializer.Serialize(actor.FoundationState, PersistentMapJsonOptions);
            activePersistentMapState.ContainerStateById[container.StableInstanceId] = JsonSerializer.Serialize(container, PersistentMapJsonOptions);
            activePersistentMapState.MutationSequence++;
            // The new actor takes the current freeze state, so a quest actor spawned while
            // simulation is frozen does not act.
            actor.SetFrozen(SimulationFrozen);
            return actor;
        }

        /// <summary>
        /// Unlike the quest-actor path, only the NPC's blueprint is persisted; no actor state,
        /// corpse container or freeze state is set here.
        /// </summary>
        public ArenaPopulationInteractionRuntime ProjectQuestNpc(ArenaQuestActorSpawnRequestV01 request)
        {
            if (activePopulationCompiler == null || activePersistentMapState is null || MapGenerator?.LoadedPackage is null) throw new InvalidOperationException("QUEST_NPC_ACTIVE_MAP_RUNTIME_REQUIRED");
            var npc = activePopulationCompiler.ProjectQuestNpc(MapGenerator.LoadedPackage, request);
            activePersistentMapState.DynamicEntityBlueprintById[npc.StableInstanceId] = JsonSerializer.Serialize(activePopulationCompiler.DynamicEntityBlueprints[npc.StableInstanceId], PersistentMapJsonOptions);
            activePersistentMapState.MutationSequence++;
            return npc;
        }

    }
}
