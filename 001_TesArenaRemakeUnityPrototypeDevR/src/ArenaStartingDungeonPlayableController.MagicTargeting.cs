/*
 * Runs the use of a spell-bearing inventory item and finds what the player is aiming at.
 * UseProductMagicItem finds the item in both the canonical inventory and the product RPG state. It
 * sends three artifact ids and potions to their own runtimes, then runs every gate that can refuse
 * the use while nothing has been spent. After that it prepares the use, which does the debit. It
 * commits the removal, condition and charge changes as inventory transactions, resynchronizes the
 * projection, then resolves the spell: at once, as an area around the player, or through a
 * projectile whose impact callback resolves it later. The two Acquire methods cast physics rays
 * from the player camera.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
{
/// <summary>
/// Refusals before preparation return Used false, the item untouched and a reason code. Failures
/// after the debit throw, because the product state has already changed by then.
/// </summary>
public ArenaMagicItemUseResultV01 UseProductMagicItem(string itemInstanceId)
{
// All three product objects must be bound before any lookup, because the lookups below read
// productRpgState.
if (productRegistry == null || productRpgState == null || productEngines == null)
return new ArenaMagicItemUseResultV01(false, false, 0, 0, null, "UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
// The id must exist in both the canonical inventory and the product item list. SingleOrDefault
// throws if either holds the id twice.
var instance = state.ItemRuntime.Inventory.Items.SingleOrDefault(item => item.ItemInstanceId == itemInstanceId);
var runtime = productRpgState.Items.SingleOrDefault(item => item.StableInstanceId == itemInstanceId);
if (instance == null || runtime == null)
return new ArenaMagicItemUseResultV01(false, false, 0, 0, null, "ITEM_NOT_FOUND");
var definition = itemCatalog.Require(instance.ItemDefinitionId);
// A paralysed player can still drink potions. This is checked ahead of the artifact branches, so a
// suppressed action never reaches any debit.
if (PlayerActionsSuppressed && definition.Family != ArenaItemFamilyV01.Potion)
return new ArenaMagicItemUseResultV01(false, false, 0, 0, null, "PARALYSIS_BLOCKED_PLAYER_ACTION_BEFORE_DEBIT");
// These three artifact ids skip the spell logic completely. Each writes its runtime's telemetry to
// Status and returns that runtime's result as it is.
if (runtime.ArtifactId == 142)
{
var oghma = ArenaArtifactInventoryUseRuntimeV01.BeginOghma(itemCatalog, state.ItemRuntime, productRpgState, itemInstanceId);
if (oghma.Used)
{
SynchronizeProductProjection();
ProjectCanonicalVitalsToPlayable();
}
Status = oghma.Telemetry;
return oghma;
}
if (runtime.ArtifactId == 143)
{
// World minutes are reduced modulo 518400 before the checked conversion to uint.
var skeletonKey = ArenaArtifactInventoryUseRuntimeV01.UseSkeletonKey(itemCatalog, state.ItemRuntime, productRpgState, itemInstanceId, checked((uint)(canonicalWorldMinutes % 518400L)));
if (skeletonKey.Used)
ProjectCanonicalVitalsToPlayable();
Status = skeletonKey.Telemetry;
return skeletonKey;
}
if (runtime.ArtifactId == 141)
{
var coffer = ArenaArtifactInventoryUseRuntimeV01.UseCoffer(itemCatalog, state.ItemRuntime, productRpgState, itemInstanceId, checked((uint)(canonicalWorldMinutes % 518400L)));
// A coffer that was removed without being used still needs the projection resynchronized.
if (coffer.Used || coffer.ItemRemoved)
{
SynchronizeProductProjection();
ProjectCanonicalVitalsToPlayable();
}
Status = coffer.Telemetry;
return coffer;
}
if (definition.Family == ArenaItemFamilyV01.Potion)
return UseProductPotion(instance, definition);
// Charge tracking follows the canonical instance: an item with null CurrentCharges is never
// charge-committed below.
bool hasCharges = instance.CurrentCharges is not null;
// An artifact takes its spell from its registry entry; any other item uses its explicit effect id.
// If neither gives a matching spell, the equipment runtime handles the use with no spell.
int? spellId = runtime.ArtifactId is { } artifact ? productRegistry.Artifact(artifact).OriginalSpellId : runtime.ExplicitMagicEffectId;
var sourceSpell = spellId is { } originalSpellId ? productRegistry.Spells.SingleOrDefault(candidate => candidate.OriginalId == originalSpellId) : null;
if (sourceSpell is null)
    return ArenaEquipmentRuntimeV01.UseSpellBearingItem(productRegistry, productRpgState, runtime, null, hasCharges);
bool terrainSpell = ArenaTerrainMagicRuntimeV01.HasTerrainEffects(sourceSpell);
// terrainGaps means at least one active effect is not a terrain kind. That non-terrain part still
// needs a target and a presentation.
bool terrainGaps = terrainSpell && sourceSpell.Effects.Any(value => value.Active && !ArenaTerrainMagicRuntimeV01.TryKind(value, out _));
if (terrainSpell)
{
    var map = MapGenerator?.LoadedPackage;
    // Terrain effects need a loaded map, persistent map state and a nonzero environment mode.
    if (map == null || activePersistentMapState == null || map.Identity.EncounterEnvironmentProfile.EnvironmentMode05E6 == 0)
        return new ArenaMagicItemUseResultV01(false, false, runtime.CurrentCondition, runtime.Charges, null, "TERRAIN_MAGIC_ACTIVE_MAP_CONTEXT_REQUIRED");
}
if (ArenaWaterPlayerAuthorityV01.IsOffensiveSpellTarget(sourceSpell.Target) && !ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(state.Player.Wet, false))
    return new ArenaMagicItemUseResultV01(false, false, runtime.CurrentCondition, runtime.Charges, null, "WET_PLAYER_OFFENSE_BLOCKED_BEFORE_DEBIT");
// Only Touch, Target and AreaAtTarget spells aim by ray, and only when the spell has some
// non-terrain part.
bool rayResolvedTarget = (!terrainSpell || terrainGaps) && sourceSpell.Target is ArenaSpellTargetV01.Touch or ArenaSpellTargetV01.Target or ArenaSpellTargetV01.AreaAtTarget;
// Touch reaches 1.6 units; every other aimed spell reaches 12.
float magicRange = sourceSpell.Target == ArenaSpellTargetV01.Touch ? 1.6f : 12.0f;
var magicTarget = rayResolvedTarget ? AcquireMagicTarget(magicRange) : null;
if (rayResolvedTarget && magicTarget == null)
    return new ArenaMagicItemUseResultV01(false, false, runtime.CurrentCondition, runtime.Charges, null, "MAGIC_ITEM_TARGET_REQUIRED");
// Projectile spells need working VFX and a camera now, because a launch failure after the debit
// throws.
if ((!terrainSpell || terrainGaps) && ArenaSpellPresentationAuthorityV01.UsesProjectile(sourceSpell.Target))
{
    if (SpellVfx == null || playerCamera == null || !SpellVfx.CanLaunchProjectile)
        return new ArenaMagicItemUseResultV01(false, false, runtime.CurrentCondition, runtime.Charges, null, "MAGIC_ITEM_PROJECTILE_PRESENTATION_UNAVAILABLE_BEFORE_DEBIT");
}
if (sourceSpell.Target == ArenaSpellTargetV01.Caster && HasWanderlight(sourceSpell) && (SpellVfx == null || playerCamera == null || !SpellVfx.CanLaunchProjectile))
    return new ArenaMagicItemUseResultV01(false, false, runtime.CurrentCondition, runtime.Charges, null, "MAGIC_ITEM_WANDERLIGHT_PRESENTATION_UNAVAILABLE_BEFORE_DEBIT");
var prepared = ArenaEquipmentRuntimeV01.PrepareSpellBearingItemUse(productRegistry, productRpgState, runtime, !rayResolvedTarget || magicTarget != null, hasCharges);
if (!prepared.Prepared)
return new ArenaMagicItemUseResultV01(false, prepared.ItemRemoved, prepared.RemainingCondition, prepared.RemainingCharges, null, prepared.Telemetry);
productRpgState.PendingDoorSpell = null;
var result = new ArenaMagicItemUseResultV01(true, prepared.ItemRemoved, prepared.RemainingCondition, prepared.RemainingCharges, null, prepared.Telemetry);
var transactions = new ArenaInventoryTransactionRuntimeV01(itemCatalog, new ArenaDefinitionEquipmentPermissionAuthorityV01());
// A removed item is consumed in full, whatever its quantity.
if (result.ItemRemoved || definition.Family == ArenaItemFamilyV01.Potion)
{
var committed = transactions.Execute(state.ItemRuntime, new ArenaItemTransactionRequestV01
{
TransactionId = string.Format(CultureInfo.InvariantCulture, "MAGIC-ITEM:{0}:{1}", state.ItemRuntime.GameSessionGenerationId, state.ItemRuntime.TransactionSequence + 1L),
Kind = ArenaItemTransactionKindV01.ConsumeSingleUseItem,
ItemInstanceId = instance.ItemInstanceId,
Amount = instance.Quantity
});
if (!committed.Committed)
throw new InvalidOperationException("MAGIC_ITEM_CANONICAL_COMMIT_FAILED:" + committed.Code);
}
else if (instance.CurrentCondition is not null)
{
var committed = transactions.Execute(state.ItemRuntime, new ArenaItemTransactionRequestV01
{
TransactionId = string.Format(CultureInfo.InvariantCulture, "MAGIC-CONDITION:{0}:{1}", state.ItemRuntime.GameSessionGenerationId, state.ItemRuntime.TransactionSequence + 1L),
Kind = ArenaItemTransactionKindV01.SetEquipmentCondition,
ItemInstanceId = instance.ItemInstanceId,
Amount = result.RemainingCondition - instance.CurrentCondition.Value
});
if (!committed.Committed)
throw new InvalidOperationException("MAGIC_ITEM_CONDITION_COMMIT_FAILED:" + committed.Code);
}
if (!result.ItemRemoved && hasCharges)
{
// The instance is read again after the condition commit, so the charge delta uses the current
// charge count.
var updatedInstance = state.ItemRuntime.Inventory.Items.Single(item => item.ItemInstanceId == itemInstanceId);
var committed = transactions.Execute(state.ItemRuntime, new ArenaItemTransactionRequestV01
{
TransactionId = string.Format(CultureInfo.InvariantCulture, "MAGIC-CHARGE:{0}:{1}", state.ItemRuntime.GameSessionGenerationId, state.ItemRuntime.TransactionSequence + 1L),
Kind = ArenaItemTransactionKindV01.ChargeAbility,
ItemInstanceId = itemInstanceId,
Amount = result.RemainingCharges - (updatedInstance.CurrentCharges ?? result.RemainingCharges)
});
if (!committed.Committed)
throw new InvalidOperationException("MAGIC_ITEM_CHARGE_COMMIT_FAILED:" + committed.Code);
}
// Runs after every commit so the product projection matches the canonical inventory before the
// cast resolves.
SynchronizeProductProjection();
var preparedCast = prepared.PreparedCast ?? throw new InvalidOperationException("MAGIC_ITEM_PREPARED_CAST_REQUIRED");
if (terrainSpell)
{
// The terrain start reuses the cast prepared above. Refusal here means a gate that passed earlier
// now disagrees after the debit, so it throws.
var begin = ArenaTerrainMagicRuntimeV01.BeginPrepared(sourceSpell, activeLevelId, preparedCast);
if (!begin.Accepted)
throw new InvalidOperationException("MAGIC_ITEM_TERRAIN_PREFLIGHT_DIVERGED_AFTER_DEBIT:" + begin.Code);
pendingTerrainMagic = begin.Pending;
int terrainVisualToken = BeginSourceSpellPresentation(sourceSpell);
var nonTerrainSpell = begin.NonTerrainSpell;
result = result with { Telemetry = result.Telemetry + ";" + begin.Code };
// A spell made only of terrain effects is finished once the pending terrain magic is stored.
if (nonTerrainSpell is null)
{
ProjectCanonicalVitalsToPlayable();
Status = result.Telemetry;
return result;
}
if (sourceSpell.Target is ArenaSpellTargetV01.AreaAtTarget or ArenaSpellTargetV01.AreaAtCaster)
{
if (sourceSpell.Target == ArenaSpellTargetV01.AreaAtTarget)
{
// Caster, registry, map generation and map id are copied to locals, so the impact lambda uses the
// launch-time values and not the fields when it lands.
var flightCaster = productRpgState;
var flightRegistry = productRegistry;
long flightGeneration = state.ItemRuntime.MapGenerationId;
string flightMapId = activeMapId;
if (!LaunchSpellProjectile(terrainVisualToken, impact => ResolveAreaSpellProjectileImpact(flightRegistry, flightCaster, nonTerrainSpell, preparedCast, flightGeneration, flightMapId, impact)))
throw new InvalidOperationException("MAGIC_ITEM_TERRAIN_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
result = result with { Telemetry = result.Telemetry + ";SOURCE_0x39FD2:MAGIC_ITEM_TERRAIN_AREA_PROJECTILE_IN_FLIGHT" };
}
else
{
var casterPoint = state.Player.Position;
// The player position is truncated to ushort tile coordinates for the area cast.
var areaResult = ArenaMagicRuntimeV01.ResolvePreparedAreaCast(productRegistry, productRpgState, nonTerrainSpell, (ushort)casterPoint.X, (ushort)casterPoint.Y, MagicAreaCandidates(), preparedCast);
result = result with { Telemetry = result.Telemetry + ";" + areaResult.Telemetry };
SynchronizeMagicRecipients();
}
ProjectCanonicalVitalsToPlayable();
Status = result.Telemetry;
return result;
}
if (sourceSpell.Target == ArenaSpellTargetV01.Target)
{
var flightCaster = productRpgState;
var flightRegistry = productRegistry;
long flightGeneration = state.ItemRuntime.MapGenerationId;
string flightMapId = activeMapId;
if (!LaunchSpellProjectile(terrainVisualToken, impact => ResolveSingleSpellProjectileImpact(flightRegistry, flightCaster, nonTerrainSpell, preparedCast, flightGeneration, flightMapId, impact)))
throw new InvalidOperationException("MAGIC_ITEM_TERRAIN_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
result = result with { Telemetry = result.Telemetry + ";SOURCE_0x39FD2:MAGIC_ITEM_TERRAIN_PROJECTILE_IN_FLIGHT" };
ProjectCanonicalVitalsToPlayable();
Status = result.Telemetry;
return result;
}
// In this branch the spell targets Caster or Touch. The magic state, when present, belongs to the
// actor found by the ray.
var terrainCasterState = magicTarget == null ? null : ActorMagicState(magicTarget);
var castResult = ArenaMagicRuntimeV01.ResolvePreparedCast(productRegistry, productRpgState, nonTerrainSpell, terrainCasterState, preparedCast);
// A positive light radius from the cast also launches the wanderlight presentation.
if (castResult.WorldLightRadiusSourceUnits > 0)
LaunchWanderlight(castResult.WorldLightRadiusSourceUnits);
result = result with { CastResult = castResult, Telemetry = result.Telemetry + ";" + castResult.Telemetry };
SynchronizeMagicRecipients();
ProjectCanonicalVitalsToPlayable();
Status = result.Telemetry;
return result;
}
// From here on, spells have no terrain effects. The presentation token is started before the cast
// so a projectile can carry it.
int itemVisualToken = BeginSourceSpellPresentation(sourceSpell);
var casterState = magicTarget == null ? null : ActorMagicState(magicTarget);
if (sourceSpell.Target == ArenaSpellTargetV01.AreaAtCaster)
{
var casterPoint = state.Player.Position;
var areaResult = ArenaMagicRuntimeV01.ResolvePreparedAreaCast(productRegistry, productRpgState, sourceSpell, (ushort)casterPoint.X, (ushort)casterPoint.Y, MagicAreaCandidates(), preparedCast);
result = result with { Telemetry = result.Telemetry + ";" + areaResult.Telemetry };
SynchronizeMagicRecipients();
}
else if (ArenaSpellPresentationAuthorityV01.UsesProjectile(sourceSpell.Target))
{
var flightCaster = productRpgState;
var flightRegistry = productRegistry;
long flightGeneration = state.ItemRuntime.MapGenerationId;
string flightMapId = activeMapId;
// AreaAtTarget impacts resolve as an area around the hit point. The other projectile targets
// resolve against a single recipient.
bool launched = sourceSpell.Target == ArenaSpellTargetV01.AreaAtTarget
? LaunchSpellProjectile(itemVisualToken, impact => ResolveAreaSpellProjectileImpact(flightRegistry, flightCaster, sourceSpell, preparedCast, flightGeneration, flightMapId, impact))
: LaunchSpellProjectile(itemVisualToken, impact => ResolveSingleSpellProjectileImpact(flightRegistry, flightCaster, sourceSpell, preparedCast, flightGeneration, flightMapId, impact));
if (!launched)
throw new InvalidOperationException("MAGIC_ITEM_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
result = result with { Telemetry = result.Telemetry + ";SOURCE_0x39FD2:MAGIC_ITEM_PROJECTILE_IN_FLIGHT" };
}
else
{
// Touch and Caster spells resolve at once, and the equipment runtime's result replaces the one
// built above.
result = ArenaEquipmentRuntimeV01.ResolvePreparedSpellBearingItemUse(productRegistry, productRpgState, casterState, prepared);
if (result.CastResult?.WorldLightRadiusSourceUnits is > 0)
LaunchWanderlight(result.CastResult.WorldLightRadiusSourceUnits);
SynchronizeMagicRecipients();
}
ProjectCanonicalVitalsToPlayable();
return result;
}

/// <summary>
/// Sweeps a 0.12-radius sphere from the camera and walks the hits nearest first, skipping the
/// player's own colliders. The first other hit decides the result. If that hit is not a live,
/// active actor, the method returns null and does not look past it.
/// </summary>
ArenaPopulationActorRuntime AcquireMagicTarget(float range)
{
if (playerCamera == null) return null;
var root = PlayerCollisionRoot();
var hits = Physics.SphereCastAll(playerCamera.transform.position, 0.12f, playerCamera.transform.forward, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
foreach (var hit in hits.OrderBy(value => value.distance))
{
if (hit.collider.transform == root || hit.collider.transform.IsChildOf(root)) continue;
var actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
return actor != null && actor.isActiveAndEnabled && actor.FoundationState.Alive ? actor : null;
}
return null;
}
/// <summary>
/// Fires one ray over all layers, counting trigger colliders. Returns the route component on the
/// hit collider or its parents, or null if nothing is hit.
/// </summary>
ArenaUniversalProductRouteV02 AcquireWorldMagicRoute(float range)
{
if (playerCamera == null) return null;
if (!Physics.Raycast(playerCamera.transform.position, playerCamera.transform.forward, out var hit, range,
    Physics.AllLayers, QueryTriggerInteraction.Collide))
    return null;
return hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
}
}
}
