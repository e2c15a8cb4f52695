/*
 * Casts a known spell for the player and turns the result into one outcome record holding a
 * resolution, a magicka cost, a recipient count, a health delta and a telemetry code. Guards run
 * first, then the spell goes down one of three paths: terrain magic, a world-interaction route, or
 * an ordinary actor, self or area cast. Projectile casts return at launch, and their effects are
 * resolved later by the impact callback handed to LaunchSpellProjectile. Each path that changes
 * state ends by calling ProjectCanonicalVitalsToPlayable, so the playable view reflects the RPG
 * state.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        public ArenaProductSpellCastOutcomeV02 CastProductSpell(int spellId)
        {
            // All three product objects must be bound before any spell lookup. If any is missing,
            // the outcome reports zero cost and no recipients.
            if (productRegistry == null || productRpgState == null || productEngines == null) return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, 0, 0, 0, "UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            // The id is later narrowed to a byte, so values outside 0–255 are rejected here
            // instead of wrapping.
            if (spellId is < 0 or > 255) return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, 0, 0, 0, "SPELL_ID_OUT_OF_RANGE");
            ArenaSpellDefinitionV01 spell;
            // A spell the caster does not know, or cannot resolve, surfaces as
            // InvalidOperationException. Its message becomes the outcome's telemetry code instead
            // of escaping the call.
            try { spell = ArenaSpellmakerRuntimeV01.ResolveKnownSpell(productRegistry, productRpgState, (byte)spellId); }
            catch (InvalidOperationException ex) { return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, 0, 0, 0, ex.Message); }
            bool terrainMagic = ArenaTerrainMagicRuntimeV01.HasTerrainEffects(spell);
            // While player actions are suppressed, only a Self-targeted spell with no terrain
            // effects may go on. Everything else is refused before any cost is taken.
            if (PlayerActionsSuppressed && (spell.Target != ArenaSpellTargetV01.Self || terrainMagic)) return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, 0, 0, 0, "PARALYSIS_BLOCKED_PLAYER_ACTION_BEFORE_DEBIT");
            // A wet player cannot start an offensive cast. The false argument is passed through as
            // is.
            if (ArenaWaterPlayerAuthorityV01.IsOffensiveSpellTarget(spell.Target) && !ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(state.Player.Wet, false)) return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, 0, 0, 0, "WET_PLAYER_OFFENSE_BLOCKED_BEFORE_DEBIT");

            // The guard returns below report the cost the spell would have had, CastingCost from
            // the stored point cost and level, but they return before Begin or PrepareCast is
            // called.
            if (terrainMagic)
            {
                ArenaNormalizedMapPackage map = MapGenerator?.LoadedPackage;
                // Terrain magic needs a loaded map package, a persistent map state and a nonzero
                // EnvironmentMode05E6. If any is missing, the cast is refused.
                if (map == null || activePersistentMapState == null || map.Identity.EncounterEnvironmentProfile.EnvironmentMode05E6 == 0)
                    return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, productRpgState.StoredLevel), 0, 0, "TERRAIN_MAGIC_ACTIVE_MAP_CONTEXT_REQUIRED");
                ArenaSpellTargetV01 terrainTarget = spell.Target;
                bool hasTerrainEffect = spell.Effects.Any(ArenaTerrainMagicRuntimeV01.HasTerrainEffect);
                // Targets are searched only when a terrain effect is present. Touch reaches 1.6
                // units and either projectile kind reaches 12, while Self and Area get no actor.
                ArenaPopulationActorRuntime magicActor; if (hasTerrainEffect) magicActor = terrainTarget switch { ArenaSpellTargetV01.Touch=>AcquireMagicTarget(1.6f), ArenaSpellTargetV01.SingleProjectile or ArenaSpellTargetV01.AreaProjectile=>AcquireMagicTarget(12f), _=>null }; else magicActor = null;
                bool discoveryRequired=hasTerrainEffect&&terrainTarget is ArenaSpellTargetV01.Touch or ArenaSpellTargetV01.SingleProjectile or ArenaSpellTargetV01.AreaProjectile;
                // For Touch or projectile targets with a terrain effect, Begin is told the spawn
                // is accepted only if an actor was found. Self and Area terrain casts always pass
                // true.
                bool projectileSpawnAccepted = magicActor!=null || !discoveryRequired;
                if (hasTerrainEffect && ArenaSpellPresentationAuthorityV01.UsesProjectile(spell.Target))
                {
                    // The projectile presentation is checked before Begin, so a launch failure
                    // later can be treated as exceptional.
                    if (SpellVfx == null || playerCamera == null || !SpellVfx.CanLaunchProjectile)
                        return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, productRpgState.StoredLevel), 0, 0, "SPELL_PROJECTILE_PRESENTATION_UNAVAILABLE_BEFORE_DEBIT");
                }
                ArenaTerrainMagicBeginResultV01 terrain = ArenaTerrainMagicRuntimeV01.Begin(productRpgState, spell, activeLevelId, projectileSpawnAccepted);
                // When Begin rejects the cast, the status and the outcome carry Begin's own code
                // and cost.
                if (!terrain.Accepted) { ProjectCanonicalVitalsToPlayable(); Status = terrain.Code; return new ArenaProductSpellCastOutcomeV02(terrain.Resolution, terrain.MagickaCost, 0, 0, terrain.Code); }
                // The pending terrain state is kept in a field for code outside this method. It is
                // overwritten on every accepted terrain cast.
                pendingTerrainMagic = terrain.Pending;
                int terrainSourceSpellInstanceKey = BeginSourceSpellPresentation(spell);
                // NonTerrainSpell holds the spell's remaining non-terrain effects. When it is
                // null, only the terrain part runs, and the method falls through to the final
                // return with one recipient.
                ArenaSpellDefinitionV01 residualSpell = terrain.NonTerrainSpell;
                // An accepted Begin must supply a prepared cast, because the residual effects are
                // resolved against it instead of being prepared again.
                ArenaPreparedSpellCastV01 terrainPrepared = terrain.PreparedCast ?? throw new InvalidOperationException("TERRAIN_MAGIC_PREPARED_CAST_REQUIRED");
                if (residualSpell != null)
                {
                    // Inside this block both the Area and AreaProjectile branches return, so
                    // control never falls through to the single-target code below.
                    if (terrainTarget is ArenaSpellTargetV01.Area or ArenaSpellTargetV01.AreaProjectile)
                    {
                    if (spell.Target==ArenaSpellTargetV01.Area)
                    {
                        // A plain Area cast centres on the player's tile. The coordinates are
                        // narrowed to ushort for the area resolver.
                        ArenaPoint2 center = state.Player.Position; ArenaAreaCastResultV01 area=ArenaMagicRuntimeV01.ResolvePreparedAreaCast(productRegistry,productRpgState,residualSpell,(ushort)center.X,(ushort)center.Y,MagicAreaCandidates(),terrainPrepared);
                        SynchronizeMagicRecipients(); ProjectCanonicalVitalsToPlayable(); Status = terrain.Code; return new ArenaProductSpellCastOutcomeV02(area.Resolution,terrain.MagickaCost,area.RecipientsSelected,area.RecipientResults.Sum(result=>result.DirectHealthDelta),terrain.Code+";"+area.Telemetry);
                    }
                    if(spell.Target==ArenaSpellTargetV01.AreaProjectile)
                    {
                    // Fields are copied into locals so the impact lambda captures their values at
                    // launch, not whatever the fields hold when the projectile lands.
                    ArenaGlobalRpgStateV01 flightCaster = productRpgState; ArenaGlobalRpgRegistryV01 flightRegistry = productRegistry; var flightGeneration = state.ItemRuntime.MapGenerationId; string flightMapId = activeMapId;
                    // The presentation was verified at the earlier preflight, so a failed launch
                    // here is thrown as an invariant breach instead of returned.
                    if(!LaunchSpellProjectile(terrainSourceSpellInstanceKey,impact=>ResolveTerrainProjectileImpact(flightCaster,flightRegistry,residualSpell,terrainPrepared,terrain.MagickaCost,terrain.Code,flightGeneration,flightMapId,impact))) throw new InvalidOperationException("TERRAIN_MAGIC_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
                    // An in-flight projectile reports success with zero recipients and zero
                    // damage. Those are decided at impact.
                    ProjectCanonicalVitalsToPlayable();Status=terrain.Code;return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Success,terrain.MagickaCost,0,0,terrain.Code+";SOURCE_0x39FD2:AREA_PROJECTILE_IN_FLIGHT");
                    }
                }
                    if(spell.Target==ArenaSpellTargetV01.SingleProjectile)
                    {
                    ArenaGlobalRpgStateV01 flightCaster = productRpgState; ArenaGlobalRpgRegistryV01 flightRegistry = productRegistry; var flightGeneration = state.ItemRuntime.MapGenerationId; string flightMapId = activeMapId;
                    if(!LaunchSpellProjectile(terrainSourceSpellInstanceKey,impact=>ResolveTerrainProjectileImpact(flightCaster,flightRegistry,residualSpell,terrainPrepared,terrain.MagickaCost,terrain.Code,flightGeneration,flightMapId,impact))) throw new InvalidOperationException("TERRAIN_MAGIC_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
                    ProjectCanonicalVitalsToPlayable();Status=terrain.Code;return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Success,terrain.MagickaCost,0,0,terrain.Code+";SOURCE_0x39FD2:PROJECTILE_IN_FLIGHT");
                    }
                    // Touch and Self residual effects resolve at once. A missing actor passes a
                    // null target state to ResolvePreparedCast.
                    ArenaActorMagicStateV01 terrainTargetState=magicActor==null?null:ActorMagicState(magicActor);
                    ArenaCastResultV01 preparedResult=ArenaMagicRuntimeV01.ResolvePreparedCast(productRegistry,productRpgState,residualSpell,terrainTargetState,terrainPrepared);
                    // A positive light radius from the resolved cast spawns the wanderlight
                    // presentation.
                    if(preparedResult.WorldLightRadiusSourceUnits>0) LaunchWanderlight(preparedResult.WorldLightRadiusSourceUnits);
                    SynchronizeMagicRecipients(); ProjectCanonicalVitalsToPlayable(); Status = terrain.Code; return new ArenaProductSpellCastOutcomeV02(preparedResult.Resolution,terrain.MagickaCost,1,preparedResult.DirectHealthDelta,terrain.Code+";"+preparedResult.Telemetry);
                }
                ProjectCanonicalVitalsToPlayable(); Status = terrain.Code; return new ArenaProductSpellCastOutcomeV02(terrain.Resolution, terrain.MagickaCost, 1, 0, terrain.Code);
            }
            // For non-terrain spells, the same ranges apply: 1.6 for Touch and 12 for either
            // projectile kind.
            ArenaPopulationActorRuntime actor = spell.Target switch { ArenaSpellTargetV01.Touch=>AcquireMagicTarget(1.6f), ArenaSpellTargetV01.SingleProjectile or ArenaSpellTargetV01.AreaProjectile=>AcquireMagicTarget(12f), _=>null };
            // A world route is tried only when no actor was found for Touch or SingleProjectile.
            // For example, a Touch spell with nothing within 1.6 units asks for a route at 1.6.
            ArenaUniversalProductRouteV02 route = actor == null && (spell.Target == ArenaSpellTargetV01.Touch || spell.Target == ArenaSpellTargetV01.SingleProjectile)
                ? AcquireWorldMagicRoute(spell.Target == ArenaSpellTargetV01.Touch ? 1.6f : 12f)
                : null;
            if (ArenaSpellPresentationAuthorityV01.UsesProjectile(spell.Target) && (SpellVfx == null || playerCamera == null || !SpellVfx.CanLaunchProjectile))
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, productRpgState.StoredLevel), 0, 0, "SPELL_PROJECTILE_PRESENTATION_UNAVAILABLE_BEFORE_DEBIT");
            // A Self spell that carries a wanderlight needs the projectile presentation too,
            // because LaunchWanderlight runs after resolution.
            if (spell.Target == ArenaSpellTargetV01.Self && HasWanderlight(spell) && (SpellVfx == null || playerCamera == null || !SpellVfx.CanLaunchProjectile))
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, productRpgState.StoredLevel), 0, 0, "WANDERLIGHT_PRESENTATION_UNAVAILABLE_BEFORE_DEBIT");

            // A usable route takes precedence over the actor paths below. It needs accepted source
            // authority and a nonnegative effect id, and the checked byte cast throws
            // OverflowException for ids above 255.
            if (route != null && route.SourceAuthorityAccepted && route.RequiredWorldSpellEffectId >= 0) {
                ArenaWorldMagicTransactionV02 world = ArenaWorldMagicProductRuntimeV02.CastAtInteraction(productEngines, productRpgState, spell, route.StableId, route.InteractionKind, state.ItemRuntime.MapGenerationId, route.ExpectedState, route.DestinationState, checked((byte)route.RequiredWorldSpellEffectId));
                // Presentation starts only for a committed transaction. The outcome then counts
                // one recipient, otherwise zero.
                if (world.Committed)
                {
                    int worldSourceSpellInstanceKey=BeginSourceSpellPresentation(spell);
                    if(ArenaSpellPresentationAuthorityV01.UsesProjectile(spell.Target)) LaunchSpellProjectile(worldSourceSpellInstanceKey,impact=>ResolveWorldSpellImpact(world,impact));
                }
                ProjectCanonicalVitalsToPlayable(); Status = world.Code; return new ArenaProductSpellCastOutcomeV02(world.Resolution, world.MagickaCost, world.Committed ? 1 : 0, 0, world.Code);
            }

            if (spell.Target is ArenaSpellTargetV01.Area or ArenaSpellTargetV01.AreaProjectile)
            {
                // AreaProjectile needs an actor to aim at, while plain Area centres on the player,
                // so it does not.
                if (spell.Target == ArenaSpellTargetV01.AreaProjectile && actor == null) return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.MalformedDefinition, ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, productRpgState.StoredLevel), 0, 0, "PRODUCT_AREA_TARGET_REQUIRED");
                // Area casts always prepare as if a target were available. Recipients are chosen
                // later from MagicAreaCandidates.
                ArenaPreparedSpellCastV01 prepared = ArenaMagicRuntimeV01.PrepareCast(productRpgState, spell, actorTargetAvailable: true);
                if (!prepared.Prepared) return new ArenaProductSpellCastOutcomeV02(prepared.Resolution,prepared.MagickaCost,0,0,prepared.Telemetry);
                // BeginSourceSpellPresentation runs only after preparation succeeded, so refused
                // casts start no visuals.
                int sourceSpellInstanceKey = BeginSourceSpellPresentation(spell);
                if (spell.Target == ArenaSpellTargetV01.AreaProjectile)
                {
                    ArenaGlobalRpgStateV01 flightCaster = productRpgState; ArenaGlobalRpgRegistryV01 flightRegistry = productRegistry; var flightGeneration = state.ItemRuntime.MapGenerationId; string flightMapId = activeMapId;
                    if(!LaunchSpellProjectile(sourceSpellInstanceKey,impact=>ResolvePreparedProjectileImpact(flightCaster,flightRegistry,spell,prepared,flightGeneration,flightMapId,impact))) throw new InvalidOperationException("SPELL_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
                    // The recipient count and damage stay zero here. The impact callback applies
                    // the prepared area cast once the projectile lands.
                    ProjectCanonicalVitalsToPlayable(); return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Success,prepared.MagickaCost,0,0,"SOURCE_0x39FD2:AREA_PROJECTILE_IN_FLIGHT");
                }
                ArenaPoint2 center = state.Player.Position; ArenaAreaCastResultV01 area=ArenaMagicRuntimeV01.ResolvePreparedAreaCast(productRegistry,productRpgState,spell,(ushort)center.X,(ushort)center.Y,MagicAreaCandidates(),prepared);
                // The health delta is the sum of DirectHealthDelta over every area recipient, so
                // it is zero when none were selected.
                SynchronizeMagicRecipients(); ProjectCanonicalVitalsToPlayable(); return new ArenaProductSpellCastOutcomeV02(area.Resolution,area.MagickaCost,area.RecipientsSelected,area.RecipientResults.Sum(result=>result.DirectHealthDelta),area.Telemetry);
            }
            ArenaActorMagicStateV01 target = actor == null ? null : ActorMagicState(actor);
            // A Self spell always counts as having a target, while Touch and SingleProjectile need
            // a resolved actor state. PrepareCast decides what a missing target means.
            bool targetAvailable = spell.Target == ArenaSpellTargetV01.Self || target != null;
            ArenaPreparedSpellCastV01 preparedSingle = ArenaMagicRuntimeV01.PrepareCast(productRpgState, spell, targetAvailable);
            if (!preparedSingle.Prepared) return new ArenaProductSpellCastOutcomeV02(preparedSingle.Resolution,preparedSingle.MagickaCost,0,0,preparedSingle.Telemetry);
            int sourceSpellInstanceKeySingle = BeginSourceSpellPresentation(spell);
            // The projectile case mirrors the area projectile above: the prepared cast is carried
            // into the impact callback with a snapshot of caster, registry, map generation and map
            // id.
            if (spell.Target == ArenaSpellTargetV01.SingleProjectile)
            {
                ArenaGlobalRpgStateV01 flightCaster = productRpgState; ArenaGlobalRpgRegistryV01 flightRegistry = productRegistry; var flightGeneration = state.ItemRuntime.MapGenerationId; string flightMapId = activeMapId;
                if(!LaunchSpellProjectile(sourceSpellInstanceKeySingle,impact=>ResolvePreparedProjectileImpact(flightCaster,flightRegistry,spell,preparedSingle,flightGeneration,flightMapId,impact))) throw new InvalidOperationException("SPELL_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
                ProjectCanonicalVitalsToPlayable(); return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Success,preparedSingle.MagickaCost,0,0,"SOURCE_0x39FD2:PROJECTILE_IN_FLIGHT");
            }
            // Immediate single-target resolution covers Self and Touch. The target may be null
            // when no actor was found and no world route applied.
            ArenaCastResultV01 result = ArenaMagicRuntimeV01.ResolvePreparedCast(productRegistry,productRpgState,spell,target,preparedSingle);
            if(result.WorldLightRadiusSourceUnits>0)LaunchWanderlight(result.WorldLightRadiusSourceUnits);SynchronizeMagicRecipients(); ProjectCanonicalVitalsToPlayable(); return new ArenaProductSpellCastOutcomeV02(result.Resolution, result.MagickaCost, target == null ? 1 : 1, result.DirectHealthDelta,result.Telemetry);
        }
    }
}
