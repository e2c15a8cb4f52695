/*
 * Records which quest, actor and objective kind a spawned quest NPC belongs to, copying them from
 * a spawn request in Bind. Bind rejects a request that is null, lacks a quest or actor id, or has
 * a kind other than KillNpc, DialogueNpc or DeliverItem. Checks run before any field is written,
 * so a rejected request leaves earlier values intact.
 */
using System;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Product binding for one generated quest-objective NPC, recording the
    /// quest, the actor and the objective kind it owns.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaQuestActorProductBindingV01 : MonoBehaviour
    {
        public string QuestId = "";
        public string SemanticActorId = "";
        public ArenaGeneratedQuestObjectiveKindV01 ObjectiveKind;
        /// <summary>
        /// Bind never sets this flag; it keeps its existing value, which is false unless other code
        /// changes it.
        /// </summary>
        public bool ObjectiveCommitted;

        public void Bind(ArenaQuestActorSpawnRequestV01 request)
        {
            if (request == null
                || string.IsNullOrWhiteSpace(request.QuestId)
                || string.IsNullOrWhiteSpace(request.StableActorId)
                || (request.ObjectiveKind != ArenaGeneratedQuestObjectiveKindV01.KillNpc
                    && request.ObjectiveKind != ArenaGeneratedQuestObjectiveKindV01.DialogueNpc
                    && request.ObjectiveKind != ArenaGeneratedQuestObjectiveKindV01.DeliverItem))
            {
                throw new InvalidOperationException("QUEST_ACTOR_PRODUCT_BINDING_INVALID");
            }
            QuestId = request.QuestId;
            SemanticActorId = request.StableActorId;
            ObjectiveKind = request.ObjectiveKind;
        }
    }
}
