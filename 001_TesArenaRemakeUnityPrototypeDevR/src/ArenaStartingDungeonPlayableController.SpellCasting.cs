/*
 * Casts a known spell for the player, first running checks that reject the cast with a reason
 * code, then routing it down one of three paths: a world-interaction cast against a nearby route,
 * an area cast, or a single-target or self cast. Target and TargetArea spells are prepared now but
 * resolved later in a projectile-impact callback. The registry, caster state, map generation and
 * map id are captured into locals for that callback. Immediate paths resolve at once, synchronize
 * recipients, then project canonical vitals back onto the playable state.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// The outcome carries the resolution, the magicka cost, a recipient count, the summed
        /// direct health delta and a telemetry or reason code.
        /// </summary>
        public ArenaProductSpellCastOutcomeV02 CastProductSpell(int spellId)
        {
            // Registry, RPG state and engines must all be bound; otherwise the cast is rejected
            // with zero cost.
            if (productRegistry == null || productRpgState == null || productEngines == null)
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Rejected, 0, 0, 0, "UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            if (PlayerActionsSuppressed)
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Rejected, 0, 0, 0, "PARALYSIS_BLOCKED_PLAYER_ACTION_BEFORE_DEBIT");
            // Keeping the id within 0..255 lets the unchecked byte cast below keep its value: 300
            // is rejected here rather than wrapping to 44.
            if (spellId < 0 || spellId > byte.MaxValue)
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Rejected, 0, 0, 0, "SPELL_ID_OUT_OF_RANGE");
            ArenaSpellDefinitionV01 spell;
            // Only InvalidOperationException is turned into a rejection, with its message as the
            // code; any other exception propagates.
            try { spell = ArenaSpellmakerRuntimeV01.ResolveKnownSpell(productRegistry, productRpgState, unchecked((byte)spellId)); }
            catch (InvalidOperationException exception) { return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Rejected, 0, 0, 0, exception.Message); }
            // Spells whose target kind counts as offensive are refused while the player is wet.
            if (ArenaWaterPlayerAuthorityV01.IsOffensiveSpellTarget(spell.Target) &&
                !ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(state.Player.Wet, false))
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Rejected, 0, 0, 0, "WET_PLAYER_OFFENSE_BLOCKED_BEFORE_DEBIT");
            // Contact reaches 1.6 units and Target/TargetArea reach 12; Self and Area get no actor
            // target.
            ArenaPopulationActorRuntime magicTarget = spell.Target == ArenaSpellTargetV01.Contact ? AcquireMagicTarget(1.6f)
                : (spell.Target == ArenaSpellTargetV01.Target || spell.Target == ArenaSpellTargetV01.TargetArea ? AcquireMagicTarget(12f) : null);
            // A world route is searched only when no actor was found, and only for Contact or
            // Target, so TargetArea never falls back to a world interaction.
            ArenaUniversalProductRouteV02 magicRoute = magicTarget == null && (spell.Target == ArenaSpellTargetV01.Contact || spell.Target == ArenaSpellTargetV01.Target)
                ? AcquireWorldMagicRoute(spell.Target == ArenaSpellTargetV01.Contact ? 1.6f : 12f) : null;
            // Projectile spells need the VFX component, a camera and a launch-capable VFX; this
            // rejection still reports the computed casting cost.
            if (ArenaSpellPresentationAuthorityV01.UsesProjectile(spell.Target) && (SpellVfx == null || playerCamera == null || !SpellVfx.CanLaunchProjectile))
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Rejected,
                    ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, productRpgState.StoredLevel), 0, 0,
                    "SPELL_PROJECTILE_PRESENTATION_UNAVAILABLE_BEFORE_DEBIT");
            // The route is used only if its source authority accepted it and it names a
            // non-negative effect id; the checked byte cast throws OverflowException for ids above
            // 255.
            if (magicRoute != null && magicRoute.SourceAuthorityAccepted && magicRoute.RequiredWorldSpellEffectId >= 0)
            {
                var worldOutcome = ArenaWorldMagicProductRuntimeV02.CastAtInteraction(productEngines, productRpgState,
                    spell, magicRoute.StableId, magicRoute.InteractionKind, state.ItemRuntime.MapGenerationId,
                    magicRoute.ExpectedState, magicRoute.DestinationState,
                    checked((byte)magicRoute.RequiredWorldSpellEffectId));
                // Presentation starts only on a committed outcome, and the projectile impact just
                // emits audio because CastAtInteraction already produced the outcome.
                if (worldOutcome.Committed)
                {
                    int beginId = BeginSourceSpellPresentation(spell);
                    if (ArenaSpellPresentationAuthorityV01.UsesProjectile(spell.Target))
                        LaunchSpellProjectile(beginId, _ => EmitSpellAudio("SPELL_PROJECTILE_IMPACT"));
                }
                // Vitals are projected even when the world cast was not committed; the recipient
                // count is 1 only on commit.
                ProjectCanonicalVitalsToPlayable(); Status = worldOutcome.Code;
                return new ArenaProductSpellCastOutcomeV02(worldOutcome.Resolution, worldOutcome.MagickaCost,
                    worldOutcome.Committed ? 1 : 0, 0, worldOutcome.Code);
            }
            if (spell.Target == ArenaSpellTargetV01.Area || spell.Target == ArenaSpellTargetV01.TargetArea)
            {
                // TargetArea needs an actor within 12 units to aim at.
                if (spell.Target == ArenaSpellTargetV01.TargetArea && magicTarget == null) return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Rejected,
                    ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, productRpgState.StoredLevel), 0, 0,
                    "PRODUCT_AREA_TARGET_REQUIRED");
                // Area casts are always prepared with canResolve true.
                ArenaPreparedCastV01 prepared = ArenaMagicRuntimeV01.PrepareCast(productRpgState, spell, true);
                if (!prepared.Prepared) return new ArenaProductSpellCastOutcomeV02(prepared.Resolution, prepared.MagickaCost, 0, 0, prepared.Telemetry);
                int beginId = BeginSourceSpellPresentation(spell);
                if (spell.Target == ArenaSpellTargetV01.TargetArea)
                {
                    // These locals capture the state at launch so the impact handler receives the
                    // caster, registry, generation and map id as they were when the spell left.
                    ArenaGlobalRpgStateV01 flightCaster = productRpgState;
                    ArenaGlobalRpgRegistryV01 flightRegistry = productRegistry;
                    long flightGeneration = state.ItemRuntime.MapGenerationId;
                    string flightMapId = activeMapId;
                    // Projectile availability was checked at the preflight, so a failed launch
                    // here throws instead of returning a rejection, after preparation has already
                    // run.
                    if (!LaunchSpellProjectile(beginId, impact => ResolveAreaSpellProjectileImpact(flightRegistry, flightCaster, spell, prepared, flightGeneration, flightMapId, impact)))
                        throw new InvalidOperationException("SPELL_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
                    ProjectCanonicalVitalsToPlayable();
                    // Recipients and health delta are 0 because the effect resolves on impact.
                    return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Resolved, prepared.MagickaCost, 0, 0,
                        "SOURCE_0x39FD2:AREA_PROJECTILE_IN_FLIGHT");
                }
                // Area casts centre on the player, with coordinates truncated to ushort.
                ArenaPoint2 playerPosition = state.Player.Position;
                ArenaAreaCastResultV01 areaResult = ArenaMagicRuntimeV01.ResolvePreparedAreaCast(productRegistry, productRpgState, spell,
                    (ushort)playerPosition.X, (ushort)playerPosition.Y, MagicAreaCandidates(), prepared);
                // Recipients are synchronized before vitals are projected.
                SynchronizeMagicRecipients(); ProjectCanonicalVitalsToPlayable();
                // The health figure sums DirectHealthDelta over every recipient result.
                return new ArenaProductSpellCastOutcomeV02(areaResult.Resolution, areaResult.MagickaCost, areaResult.RecipientsSelected,
                    areaResult.RecipientResults.Sum(recipient => recipient.DirectHealthDelta), areaResult.Telemetry);
            }

            ArenaGlobalRpgStateV01 target = magicTarget == null ? null : ActorMagicState(magicTarget);
            // Self can resolve with no target; other kinds need an actor, and PrepareCast receives
            // false when none was found.
            bool canResolve = spell.Target == ArenaSpellTargetV01.Self || target != null;
            ArenaPreparedCastV01 preparedSingle = ArenaMagicRuntimeV01.PrepareCast(productRpgState, spell, canResolve);
            if (!preparedSingle.Prepared) return new ArenaProductSpellCastOutcomeV02(
                preparedSingle.Resolution, preparedSingle.MagickaCost, 0, 0, preparedSingle.Telemetry);
            int singleBeginId = BeginSourceSpellPresentation(spell);
            if (spell.Target == ArenaSpellTargetV01.Target)
            {
                var caster = productRpgState;
                var flightRegistry = productRegistry; long flightGeneration = state.ItemRuntime.MapGenerationId;
                string flightMapId = activeMapId;
                if (!LaunchSpellProjectile(singleBeginId, impact => ResolveSingleSpellProjectileImpact(flightRegistry, caster, spell,
                    preparedSingle, flightGeneration, flightMapId, impact)))
                    throw new InvalidOperationException("SPELL_PROJECTILE_LAUNCH_FAILED_AFTER_PREFLIGHT");
                ProjectCanonicalVitalsToPlayable();
                return new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Resolved, preparedSingle.MagickaCost,
                    0, 0, "SOURCE_0x39FD2:PROJECTILE_IN_FLIGHT");
            }
            // Self and Contact spells resolve immediately against the acquired target, if any.
            ArenaCastResultV01 result = ArenaMagicRuntimeV01.ResolvePreparedCast(productRegistry, productRpgState, spell, target, preparedSingle);
            SynchronizeMagicRecipients(); ProjectCanonicalVitalsToPlayable();
            return new ArenaProductSpellCastOutcomeV02(result.Resolution, result.MagickaCost, target == null ? 1 : 1, result.DirectHealthDelta, result.Telemetry);
        }
    }
}
