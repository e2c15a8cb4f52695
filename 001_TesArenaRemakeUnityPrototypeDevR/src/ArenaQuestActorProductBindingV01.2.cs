/*
 * Records on a game object which quest, actor and objective kind a spawn request belongs to. It
 * accepts only requests with non-blank quest and actor ids and one of three objective kinds;
 * anything else throws.
 */
using System;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaQuestActorProductBindingV01 : MonoBehaviour
    {
        public string QuestId = string.Empty;
        public string SemanticActorId = string.Empty;
        public ArenaGeneratedQuestObjectiveKindV01 ObjectiveKind;
        /// <summary>
        /// Bind never sets this flag, so it keeps whatever value it already has.
        /// </summary>
        public bool ObjectiveCommitted;

        public void Bind(ArenaQuestActorSpawnRequestV01 request)
        {
            // A null request, a blank id or any other objective kind rejects the whole request
            // before any field is written.
            if (request == null
                || string.IsNullOrWhiteSpace(request.QuestId)
                || string.IsNullOrWhiteSpace(request.StableActorId)
                || !(request.ObjectiveKind ==
                        ArenaGeneratedQuestObjectiveKindV01.KillCreatureRecord
                    || request.ObjectiveKind ==
                        ArenaGeneratedQuestObjectiveKindV01
                            .RetrieveItemFromCreatureRecord
                    || request.ObjectiveKind ==
                        ArenaGeneratedQuestObjectiveKindV01.DeliverItemToRecord))
            {
                throw new InvalidOperationException("QUEST_ACTOR_PRODUCT_BINDING_INVALID");
            }
            QuestId = request.QuestId;
            // The request's StableActorId is stored under the SemanticActorId name.
            SemanticActorId = request.StableActorId;
            ObjectiveKind = request.ObjectiveKind;
        }
    }
}
