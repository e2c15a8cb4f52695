using System;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Casting at a world interaction that needs magic (for example a sealed door or a magic
    /// lever): a silenced caster, a spell without the interaction's required effect or a caster short
    /// of magicka is refused; otherwise the interaction moves
    /// to its destination state and the casting cost is paid. A cast whose interaction does not move
    /// costs nothing.
    /// </summary>
    public static class ArenaWorldMagicProductRuntimeV02
    {
        public static ArenaWorldMagicOutcomeV02 CastAtInteraction(
            ArenaUniversalEngineStateV01 engines,
            ArenaGlobalRpgStateV01 caster,
            ArenaSpellDefinitionV01 spell,
            string interactionStableId,
            TesArenaRemake.Foundation.GameStart.ArenaUniversalInteractionKindV01 interactionKind,
            long mapGenerationId,
            string expectedState,
            string destinationState,
            byte requiredWorldSpellEffectId)
        {
            if (caster == null) throw new ArgumentNullException(nameof(caster));
            if (spell == null) throw new ArgumentNullException(nameof(spell));
            int cost = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, caster.StoredLevel);
            if (caster.Silenced) return new ArenaWorldMagicOutcomeV02(false, ArenaEffectResolutionV01.RejectedSilenced, 0, "YOU ARE SILENCED");
            if (!spell.Effects.Exists(effect => effect.Active && effect.EffectId == requiredWorldSpellEffectId))
                return new ArenaWorldMagicOutcomeV02(false, ArenaEffectResolutionV01.RejectedInvalidTarget, 0, "THE SPELL HAS NO EFFECT HERE");
            if (caster.Magicka < cost) return new ArenaWorldMagicOutcomeV02(false, ArenaEffectResolutionV01.RejectedNoMagicka, 0, "NOT ENOUGH MAGICKA");
            // The same route-table entry the plain interaction moves, so a magic lever and its
            // ordinary use share one state.
            if (!ArenaUniversalInteractionRuntimeV01.Transition(engines, interactionStableId, interactionKind,
                    mapGenerationId, expectedState, destinationState))
                return new ArenaWorldMagicOutcomeV02(false, ArenaEffectResolutionV01.RejectedInvalidTarget, 0, "NOTHING HAPPENS");
            caster.Magicka -= cost;
            return new ArenaWorldMagicOutcomeV02(true, ArenaEffectResolutionV01.Applied, cost, destinationState);
        }
    }
}
