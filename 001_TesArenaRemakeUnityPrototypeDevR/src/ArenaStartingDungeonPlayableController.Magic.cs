/*
 * Lets the player use a magic item from inventory. Artifact ids 142, 143 and 141 go to their own
 * artifact runtimes, potions go through a remove-then-apply path, and all other items follow a
 * check, prepare, commit, resolve sequence. For those items, the prepared result is written into
 * the canonical inventory before any effect happens: first removal, condition and charge
 * transactions, then a projection sync. The spell then resolves in one of three ways: at once on a
 * target, over an area around the player, or later when a launched projectile hits. Projectile
 * callbacks capture the caster, the map generation and the map id at launch, and they do nothing
 * but play impact audio if any of these has changed by impact time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.ArenaText;
using TesArenaRemake.Foundation.AssetBootstrap;
using TesArenaRemake.Foundation.GameActions;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.MapImport;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Saves;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController
    {
        /// <summary>
        /// Returns a result whose first two values are whether the use happened and whether the
        /// item was removed. Every refusal before the prepare step returns without writing to the
        /// inventory or the RPG state, as the BEFORE_DEBIT codes indicate.
        /// </summary>
        public ArenaMagicItemUseResultV01 UseProductMagicItem(string itemInstanceId)
        {
            // All three product objects must be bound, because the artifact, potion and spell
            // paths below each read from them.
            if (productRegistry == null || productRpgState == null || productEngines == null)
            {
                return new ArenaMagicItemUseResultV01(
                    false,
                    false,
                    0,
                    0,
                    null,
                    "UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            // This check comes before the item lookup, so a suppressed player is refused with no
            // debit whatever the item is.
            if (PlayerActionsSuppressed)
            {
                return new ArenaMagicItemUseResultV01(
                    false,
                    false,
                    0,
                    0,
                    null,
                    "PARALYSIS_BLOCKED_PLAYER_ACTION_BEFORE_DEBIT");
            }
            // The item must exist under the same id in both the canonical inventory and the RPG
            // state. SingleOrDefault throws if either list holds that id twice.
            var canonical = state.ItemRuntime.Inventory.Items.SingleOrDefault(
                item => item.ItemInstanceId == itemInstanceId);
            var rpgItem = productRpgState.Items.SingleOrDefault(
                item => item.StableInstanceId == itemInstanceId);
            if (canonical == null || rpgItem == null)
            {
                return new ArenaMagicItemUseResultV01(
                    false,
                    false,
                    0,
                    0,
                    null,
                    "ITEM_NOT_FOUND");
            }
            // The definition is resolved before the artifact checks because the potion test and
            // the later removal branch both read its Family.
            var definition = itemCatalog.Require(canonical.ItemDefinitionId);

            // Each of the three artifact ids hands off to a dedicated runtime. Its result is
            // returned unchanged after its telemetry is copied into Status.
            if (rpgItem.ArtifactId == 142)
            {
                var oghmaResult = ArenaArtifactInventoryUseRuntimeV01.BeginOghma(
                    itemCatalog,
                    state.ItemRuntime,
                    productRpgState,
                    itemInstanceId);
                // Only a successful use resyncs the product projection and pushes canonical vitals
                // to the playable player.
                if (oghmaResult.Used)
                {
                    SynchronizeProductProjection();
                    ProjectCanonicalVitalsToPlayable();
                }
                Status = oghmaResult.Telemetry;
                return oghmaResult;
            }

            if (rpgItem.ArtifactId == 143)
            {
                // The world minute counter is reduced modulo 518400 and cast with checked, so
                // 518430 passes 30. A negative remainder would throw OverflowException instead of
                // wrapping. On success this branch projects only vitals.
                var skeletonResult = ArenaArtifactInventoryUseRuntimeV01.UseSkeletonKey(
                    itemCatalog,
                    state.ItemRuntime,
                    productRpgState,
                    itemInstanceId,
                    checked((uint)(canonicalWorldMinutes % 518400L)));
                if (skeletonResult.Used)
                {
                    ProjectCanonicalVitalsToPlayable();
                }
                Status = skeletonResult.Telemetry;
                return skeletonResult;
            }

            if (rpgItem.ArtifactId == 141)
            {
                var cofferResult = ArenaArtifactInventoryUseRuntimeV01.UseCoffer(
                    itemCatalog,
                    state.ItemRuntime,
                    productRpgState,
                    itemInstanceId,
                    checked((uint)(canonicalWorldMinutes % 518400L)));
                // The projection is resynced when the use succeeded or when the item was removed,
                // so a consumed coffer leaves the projection even if the use itself failed.
                if (cofferResult.Used || cofferResult.ItemRemoved)
                {
                    SynchronizeProductProjection();
                    ProjectCanonicalVitalsToPlayable();
                }
                Status = cofferResult.Telemetry;
                return cofferResult;
            }

            // Potions skip the charge, spell-target and projectile logic entirely.
            if (definition.Family == ArenaItemFamilyV01.Potion)
            {
                return UseProductPotion(canonical, definition);
            }

            // A null CurrentCharges means the item has no finite charges. finiteCharges is passed
            // to preparation and later decides whether a charge transaction is written.
            int? chargesBeforeUse = canonical.CurrentCharges;
            bool finiteCharges = chargesBeforeUse.HasValue;
            // Artifacts take their spell id from the registry's artifact entry. Other items use
            // their own explicit magic effect id, which may be null.
            int? spellIdReference = rpgItem.ArtifactId != null
                ? productRegistry.Artifact(rpgItem.ArtifactId.Value).OriginalSpellId
                : rpgItem.ExplicitMagicEffectId;
            // A null id, or an id absent from the registry, yields a null spell. Duplicate
            // OriginalId entries would make SingleOrDefault throw.
            var sourceSpell = spellIdReference is int spellId
                ? productRegistry.Spells.SingleOrDefault(value => value.OriginalId == spellId)
                : null;
            // Item use must first satisfy its saved condition and retry authority.
            // A spell object is required only after that branch; it must not make
            // an otherwise reusable spell-bearing item impossible to use.
            if (sourceSpell == null)
            {
                // This result is returned directly, with no canonical inventory transaction,
                // projection sync or vitals projection in this method.
                return ArenaEquipmentRuntimeV01.UseSpellBearingItem(
                    productRegistry,
                    productRpgState,
                    rpgItem,
                    null,
                    finiteCharges);
            }
            // An offensive target is refused while the water authority says the wet player cannot
            // begin a non-slow offense. The current condition and charges are reported unchanged.
            if (ArenaWaterPlayerAuthorityV01.IsOffensiveSpellTarget(
                    sourceSpell.Target)
                && !ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(
                    state.Player.Wet,
                    slowly: false))
            {
                return new ArenaMagicItemUseResultV01(
                    false,
                    false,
                    rpgItem.CurrentCondition,
                    rpgItem.Charges,
                    null,
                    "WET_PLAYER_OFFENSE_BLOCKED_BEFORE_DEBIT");
            }

            // Touch, Single and TargetArea spells need an actor found before anything is debited.
            // Other targets, such as Area, skip the search.
            var requiresTarget = sourceSpell.Target is ArenaSpellTargetV01.Touch
                or ArenaSpellTargetV01.Single
                or ArenaSpellTargetV01.TargetArea;
            // Touch reach is 160 / 100 = 1.6 Unity units. The other targeted spells search 12
            // units, the same distance LaunchSpellProjectile gives a projectile.
            var magicRange = sourceSpell.Target == ArenaSpellTargetV01.Touch
                ? 160f / 100f
                : 12f;
            var actorTarget = requiresTarget
                ? AcquireMagicTarget(magicRange)
                : null;
            // A required target that the cast did not find ends the use with no debit.
            if (requiresTarget && actorTarget == null)
            {
                return new ArenaMagicItemUseResultV01(
                    false,
                    false,
                    rpgItem.CurrentCondition,
                    rpgItem.Charges,
                    null,
                    "MAGIC_ITEM_TARGET_REQUIRED");
            }
            // Projectile spells must have the VFX component, a camera and a free launch before the
            // debit. If the launch still fails later, an exception is thrown because the debit is
            // already committed.
            if (ArenaSpellPresentationAuthorityV01.UsesProjectile(sourceSpell.Target)
                && (SpellVfx == null
                    || playerCamera == null
                    || !SpellVfx.CanLaunchProjectile))
            {
                return new ArenaMagicItemUseResultV01(
                    false,
                    false,
                    rpgItem.CurrentCondition,
                    rpgItem.Charges,
                    null,
                    "MAGIC_ITEM_PROJECTILE_PRESENTATION_UNAVAILABLE_BEFORE_DEBIT");
            }

            // The target flag is always true here: the earlier refusal already returned whenever a
            // target was required but none was found.
            var prepared = ArenaEquipmentRuntimeV01.PrepareSpellBearingItemUse(
                productRegistry,
                productRpgState,
                rpgItem,
                actorTarget != null || !requiresTarget,
                finiteCharges);
            // A refused preparation can still report a removal and remaining values. These are
            // passed back as they are, without any canonical transaction.
            if (!prepared.Prepared)
            {
                return new ArenaMagicItemUseResultV01(
                    false,
                    prepared.ItemRemoved,
                    prepared.RemainingCondition,
                    prepared.RemainingCharges,
                    null,
                    prepared.Telemetry);
            }
            // The pending door spell is cleared once the use is committed to proceed, before any
            // inventory write.
            productRpgState.PendingDoorSpell = null;

            var result = new ArenaMagicItemUseResultV01(
                true,
                prepared.ItemRemoved,
                prepared.RemainingCondition,
                prepared.RemainingCharges,
                null,
                prepared.Telemetry);
            // When the item is removed, the whole stack is removed. Otherwise a condition change
            // is written if the item tracks condition, followed by a charge change if its charges
            // are finite.
            var transactions = new ArenaInventoryTransactionRuntimeV01(
                itemCatalog,
                new ArenaDefinitionEquipmentPermissionAuthorityV01());
            if (result.ItemRemoved || definition.Family == ArenaItemFamilyV01.Potion)
            {
                // The whole stack quantity is removed. A failed commit throws instead of returning
                // a refusal, because preparation has already succeeded.
                var transaction = transactions.Execute(
                    state.ItemRuntime,
                    new ArenaItemTransactionRequestV01
                    {
                        TransactionId =
                            $"MAGIC-ITEM:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}",
                        Kind = ArenaItemTransactionKindV01.Remove,
                        ItemInstanceId = canonical.ItemInstanceId,
                        Amount = canonical.Quantity
                    });
                if (!transaction.Committed)
                {
                    throw new InvalidOperationException(
                        "MAGIC_ITEM_CANONICAL_COMMIT_FAILED:" + transaction.Code);
                }
            }
            else if (canonical.CurrentCondition.HasValue)
            {
                // The Modify amount is the signed change to the prepared condition: a canonical 40
                // with 37 remaining gives -3.
                var transaction = transactions.Execute(
                    state.ItemRuntime,
                    new ArenaItemTransactionRequestV01
                    {
                        TransactionId =
                            $"MAGIC-CONDITION:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}",
                        Kind = ArenaItemTransactionKindV01.Modify,
                        ItemInstanceId = canonical.ItemInstanceId,
                        Amount = result.RemainingCondition - canonical.CurrentCondition.Value
                    });
                if (!transaction.Committed)
                {
                    throw new InvalidOperationException(
                        "MAGIC_ITEM_CONDITION_COMMIT_FAILED:" + transaction.Code);
                }
            }
            if (!result.ItemRemoved && finiteCharges)
            {
                // The entry is reread after the condition transaction so the charge delta uses the
                // latest value. Single throws if the item is no longer there.
                var currentCanonical = state.ItemRuntime.Inventory.Items.Single(
                    item => item.ItemInstanceId == itemInstanceId);
                // The charge delta is remaining minus current, so 5 charges down to 4 gives -1. A
                // null current count falls back to the remaining value, which gives 0.
                var transaction = transactions.Execute(
                    state.ItemRuntime,
                    new ArenaItemTransactionRequestV01
                    {
                        TransactionId =
                            $"MAGIC-CHARGE:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}",
                        Kind = ArenaItemTransactionKindV01.ChargeConsume,
                        ItemInstanceId = itemInstanceId,
                        Amount = result.RemainingCharges
                            - (currentCanonical.CurrentCharges ?? result.RemainingCharges)
                    });
                if (!transaction.Committed)
                {
                    throw new InvalidOperationException(
                        "MAGIC_ITEM_CHARGE_COMMIT_FAILED:" + transaction.Code);
                }
            }
            // The sync runs after every canonical commit and before resolution, so spell effects
            // start from the debited state.
            SynchronizeProductProjection();
            // A successful preparation must carry a cast. A missing one throws after the debit has
            // already been written.
            var preparedCast = prepared.PreparedCast
                ?? throw new InvalidOperationException("MAGIC_ITEM_PREPARED_CAST_REQUIRED");
            // The family index is consumed here, before resolution, and is reused to choose the
            // projectile visuals if one is launched.
            int familyIndex = BeginSourceSpellPresentation(sourceSpell);
            // Actor magic state is read only when a target was acquired. Untargeted spells pass
            // null.
            var sourceActorMagicState = actorTarget == null
                ? null
                : ActorMagicState(actorTarget);
            // Area spells resolve at once around the player's position, truncated to ushort, over
            // all candidates. The area telemetry is appended after a semicolon.
            if (sourceSpell.Target == ArenaSpellTargetV01.Area)
            {
                var area = ArenaMagicRuntimeV01.ResolvePreparedAreaCast(
                    productRegistry,
                    productRpgState,
                    sourceSpell,
                    (ushort)state.Player.Position.X,
                    (ushort)state.Player.Position.Y,
                    MagicAreaCandidates(),
                    preparedCast);
                result = result with { Telemetry = result.Telemetry + ";" + area.Telemetry };
                // Pushes the resolved effects back to the live recipients.
                SynchronizeMagicRecipients();
            }
            else if (ArenaSpellPresentationAuthorityV01.UsesProjectile(
                         sourceSpell.Target))
            {
                // The impact callback resolves the source spell only after the
                // launched object actually meets a recipient.
                var flightCaster = productRpgState;
                var flightRegistry = productRegistry;
                // These locals are captured by the impact lambdas so that IsCurrentSpellFlight can
                // compare them with the live state when the projectile hits.
                long flightGeneration = state.ItemRuntime.MapGenerationId;
                string flightMapId = activeMapId;
                // TargetArea projectiles resolve as an area at the impact point. Other projectile
                // targets resolve on the actor that was hit.
                bool launched = sourceSpell.Target == ArenaSpellTargetV01.TargetArea
                    ? LaunchSpellProjectile(familyIndex, impact =>
                        ResolveAreaSpellProjectileImpact(
                            flightRegistry,
                            flightCaster,
                            sourceSpell,
                            preparedCast,
                            flightGeneration,
                            flightMapId,
                            impact))
                    : LaunchSpellProjectile(familyIndex, impact =>
                        ResolveSingleSpellProjectileImpact(
                            flightRegistry,
                            flightCaster,
                            sourceSpell,
                            preparedCast,
                            flightGeneration,
                            flightMapId,
                            impact));
                // The launch was checked beforehand, so a failure here throws after the debit and
                // the projection sync.
                if (!launched)
                {
                    throw new InvalidOperationException(
                        "MAGIC_ITEM_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
                }
                // The returned result only reports that the projectile is in flight. Its outcome
                // appears later in Status, set by the impact handler.
                result = result with
                {
                    Telemetry = result.Telemetry
                        + ";SOURCE_0x39FD2:MAGIC_ITEM_PROJECTILE_IN_FLIGHT"
                };
            }
            else
            {
                // Targets that are neither area nor projectile resolve immediately against the
                // acquired actor's state, or against null when no target was needed. This replaces
                // the prepared result.
                result = ArenaEquipmentRuntimeV01.ResolvePreparedSpellBearingItemUse(
                    productRegistry,
                    productRpgState,
                    sourceActorMagicState,
                    prepared);
                SynchronizeMagicRecipients();
            }
            // Vitals are projected on every successful path, including projectiles still in
            // flight.
            ProjectCanonicalVitalsToPlayable();
            return result;
        }

        /// <summary>
        /// Casts a sphere of radius 0.12 from the camera, ignoring triggers, and walks the hits
        /// nearest first, skipping colliders on the player.
        /// </summary>
        private ArenaPopulationActorRuntime AcquireMagicTarget(float range)
        {
            if (playerCamera == null)
            {
                return null;
            }
            var candidates = Physics.SphereCastAll(
                    playerCamera.transform.position,
                    0.12f,
                    playerCamera.transform.forward,
                    range,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore)
                .OrderBy(hit => hit.distance);
            var playerRoot = PlayerCollisionRoot();
            foreach (var hit in candidates)
            {
                if (hit.collider.transform == playerRoot
                    || hit.collider.transform.IsChildOf(playerRoot))
                {
                    continue;
                }
                // The first non-player hit decides the result. It returns the actor only if that
                // hit belongs to an active, enabled, living population actor; otherwise it returns
                // null, so a wall in front hides actors behind it.
                var component = hit.collider.GetComponentInParent<
                    ArenaPopulationActorRuntime>();
                return component != null
                    && component.isActiveAndEnabled
                    && component.FoundationState.Alive
                    ? component
                    : null;
            }
            return null;
        }

        /// <summary>
        /// Casts a single ray from the camera across all layers, triggers included, and returns the
        /// route component found in the hit's parents, or null.
        /// </summary>
        private ArenaUniversalProductRouteV02 AcquireWorldMagicRoute(float range)
        {
            if (playerCamera == null)
            {
                return null;
            }
            if (!Physics.Raycast(
                    playerCamera.transform.position,
                    playerCamera.transform.forward,
                    out var hit,
                    range,
                    ~0,
                    QueryTriggerInteraction.Collide))
            {
                return null;
            }
            return hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
        }

        /// <summary>
        /// Removes one potion, then applies its effect. The spell lookup and the presentation both
        /// happen before the removal.
        /// </summary>
        private ArenaMagicItemUseResultV01 UseProductPotion(
            ArenaItemInstanceV01 canonical,
            ArenaItemDefinitionV01 definition)
        {
            // The effect id comes from the definition's original item id, not from the RPG item.
            int effectId = ArenaSourceEquipmentLootCompilerV01.OriginalPotionEffectId(
                definition.OriginalItemId);
            var spell = ArenaEquipmentRuntimeV01.RequirePotionSpell(
                productRegistry,
                effectId);
            // The RNG state and count are saved before presentation, which receives the RPG state.
            // They are restored if the removal fails, so a refused potion leaves both values as
            // they were.
            var rngState = productRpgState.RngState;
            var rngCount = productRpgState.RngConsumptionCount;
            // A null spell only skips the presentation. The potion is still removed and its effect
            // applied.
            if (spell != null)
            {
                _ = BeginSourceSpellPresentation(spell);
            }
            // Amount 1 removes a single potion from a stack. On failure, the transaction code is
            // returned as telemetry instead of throwing.
            var transaction = new ArenaInventoryTransactionRuntimeV01(
                    itemCatalog,
                    new ArenaDefinitionEquipmentPermissionAuthorityV01())
                .Execute(
                    state.ItemRuntime,
                    new ArenaItemTransactionRequestV01
                    {
                        TransactionId =
                            $"POTION:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}",
                        Kind = ArenaItemTransactionKindV01.Remove,
                        ItemInstanceId = canonical.ItemInstanceId,
                        Amount = 1
                    });
            if (!transaction.Committed)
            {
                productRpgState.RngState = rngState;
                productRpgState.RngConsumptionCount = rngCount;
                return new ArenaMagicItemUseResultV01(
                    false,
                    false,
                    0,
                    0,
                    null,
                    transaction.Code);
            }
            // The pending door spell is cleared only after the removal has committed.
            productRpgState.PendingDoorSpell = null;
            var result = ArenaEquipmentRuntimeV01.ApplyPotionEffect(
                productRegistry,
                productRpgState,
                effectId);
            SynchronizeProductProjection();
            ProjectCanonicalVitalsToPlayable();
            // ItemRemoved is recomputed from the inventory: a stack of 3 drops to 2 and reports
            // false, while the last potion reports true.
            return result with
            {
                ItemRemoved = !state.ItemRuntime.Inventory.Items.Any(
                    item => item.ItemInstanceId == canonical.ItemInstanceId)
            };
        }

        // Advance the exact SourceDataRuntime.GetNextBMPItemTempIndex family
        // index, change BlockMagicFire/BlockMagicFrost, then call
        // PartyProjectileObject PHYSICAL_0x810080/0x80F1B4. The same
        // ProjectileObject can render weapon projectile frames; private FLC/SFX
        // bytes for SPELL.CFA are not authored here.
        private int BeginSourceSpellPresentation(ArenaSpellDefinitionV01 spell)
        {
            // The bound state is required because the family index counter is consumed from it.
            if (productRpgState == null)
            {
                throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            // The index depends on the spell's element. Callers that launch a projectile pass it
            // to LaunchSpellProjectile.
            int familyIndex =
                ArenaSpellPresentationAuthorityV01.ConsumeFamilyIndex(
                    spell.Element,
                    productRpgState);
            PlaySpellCastPresentation(spell.Element);
            return familyIndex;
        }

        /// <summary>
        /// Returns false without a VFX component or a camera. Launches 12 units along the camera's
        /// forward direction with the player root excluded, and plays release audio only on
        /// success.
        /// </summary>
        private bool LaunchSpellProjectile(
            int familyIndex,
            Action<ArenaSpellVfxImpactV01> impactHandler)
        {
            if (SpellVfx == null || playerCamera == null)
            {
                return false;
            }
            bool launched = SpellVfx.LaunchProjectile(
                familyIndex,
                playerCamera.transform.position,
                playerCamera.transform.forward,
                12f,
                PlayerCollisionRoot(),
                impactHandler);
            if (launched)
            {
                EmitSpellAudio("SPELL_PROJECTILE_RELEASE");
            }
            return launched;
        }

        private void ResolveSingleSpellProjectileImpact(
            ArenaGlobalRpgRegistryV01 flightRegistry,
            ArenaGlobalRpgStateV01 flightCaster,
            ArenaSpellDefinitionV01 spell,
            ArenaPreparedCastV01 prepared,
            long flightGeneration,
            string flightMapId,
            ArenaSpellVfxImpactV01 impact)
        {
            // Impact audio plays even for a stale flight, because it comes before the currency
            // check.
            EmitSpellAudio("SPELL_PROJECTILE_IMPACT");
            // A flight from a replaced caster, a regenerated map or a different map is dropped
            // silently.
            if (!IsCurrentSpellFlight(
                    flightCaster,
                    flightGeneration,
                    flightMapId))
            {
                return;
            }
            // A null collider, or a hit with no active living actor, ends with a no-recipient
            // status.
            var target = impact.Collider?.GetComponentInParent<
                ArenaPopulationActorRuntime>();
            if (target == null
                || !target.gameObject.activeInHierarchy
                || !target.FoundationState.Alive)
            {
                Status = "SPELL IMPACT — NO RECIPIENT";
                return;
            }
            // Resolution uses the captured registry and caster. The preceding check confirms this
            // caster is still the bound one.
            var eventArgs = ArenaMagicRuntimeV01.ResolvePreparedCast(
                flightRegistry,
                flightCaster,
                spell,
                ActorMagicState(target),
                prepared);
            SynchronizeMagicRecipients();
            ProjectCanonicalVitalsToPlayable();
            Status = "SPELL IMPACT — "
                + eventArgs.Resolution.ToString().ToUpperInvariant();
        }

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
            if (!IsCurrentSpellFlight(
                    flightCaster,
                    flightGeneration,
                    flightMapId))
            {
                return;
            }
            // The Unity impact point is converted to arena units and truncated to ushort before
            // the area resolves around it.
            var coordinate = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(
                RequireCoordinateMapRoot(),
                impact.Position);
            var eventArgs = ArenaMagicRuntimeV01.ResolvePreparedAreaCast(
                flightRegistry,
                flightCaster,
                spell,
                (ushort)coordinate.X,
                (ushort)coordinate.Y,
                MagicAreaCandidates(),
                prepared);
            SynchronizeMagicRecipients();
            ProjectCanonicalVitalsToPlayable();
            Status = "AREA SPELL IMPACT — "
                + eventArgs.Resolution.ToString().ToUpperInvariant();
        }

        private bool IsCurrentSpellFlight(
            ArenaGlobalRpgStateV01 flightCaster,
            long flightGeneration,
            string flightMapId)
        {
            // All three must match: the same caster instance, the same map generation and an
            // ordinal map id match.
            return ReferenceEquals(productRpgState, flightCaster)
                && state.ItemRuntime.MapGenerationId == flightGeneration
                && string.Equals(
                    activeMapId,
                    flightMapId,
                    StringComparison.Ordinal);
        }

        private List<ArenaAreaActorV01> MagicAreaCandidates()
        {
            if (productRpgState == null)
            {
                throw new InvalidOperationException(
                    "UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            // The player is always the first candidate, marked alive, with dynamic actor type 0.
            var candidates = new List<ArenaAreaActorV01>
            {
                new(
                    productRpgState,
                    (ushort)state.Player.Position.X,
                    (ushort)state.Player.Position.Y,
                    IsPlayer: true,
                    QualificationAlive: true,
                    OriginalDynamicActorType: 0)
            };
            foreach (
                var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>())
            {
                // Inactive or dead actors are left out. Each live actor contributes its magic
                // state and truncated position.
                if (actor.gameObject.activeInHierarchy
                    && actor.FoundationState.Alive)
                {
                    candidates.Add(new ArenaAreaActorV01(
                        ActorMagicState(actor),
                        (ushort)actor.FoundationState.Position.X,
                        (ushort)actor.FoundationState.Position.Y,
                        IsPlayer: false,
                        QualificationAlive: true,
                        actor.FoundationState.OriginalDynamicActorType));
                }
            }
            return candidates;
        }

        private void EmitSpellAudio(string eventId)
        {
            // With no handler attached, the event is dropped.
            SpellAudioEventHandler?.Invoke(eventId);
        }

        /// <summary>
        /// Projects the gameplay status from the bound RPG state, and throws when no state is
        /// bound.
        /// </summary>
        public ArenaGameplayStatusProjectionV02 CurrentGameplayStatus()
        {
            if (productRpgState == null)
            {
                throw new InvalidOperationException(
                    "UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            return ArenaGameplayStatusProductProjectionV02.Project(productRpgState);
        }
    }
}
