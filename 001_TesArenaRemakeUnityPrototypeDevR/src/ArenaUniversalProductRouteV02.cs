/*
 * Stores one authored route's settings as a single-per-object component and hands itself to the
 * playable controller on player contact. A trigger entry acts only when both
 * TriggerOnPlayerContact and SourceAuthorityAccepted are set. It then looks up a playable
 * controller in the scene and, if the entering collider is the player's, passes this component to
 * HandleUniversalProductRoute. Most fields are plain data for the controller; this component reads
 * only the two flags.
 */
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaUniversalProductRouteV02 : MonoBehaviour
    {
        public bool SourceAuthorityAccepted;
        public ArenaUniversalProductRouteKindV02 RouteKind;
        public ArenaUniversalInteractionKindV01 InteractionKind;
        public bool TriggerOnPlayerContact;
        public int EnvironmentalDamage;
        public ArenaUniversalServiceKindV01 ServiceKind;
        public int ServicePrice;
        public bool ServiceRestoresHealth;
        public bool ServiceCuresActiveEffects;
        public long InnRoomDurationMinutes;
        public string StableId = "";
        public string SourceRecordId = "";
        public string ExpectedState = "INITIAL";
        public string DestinationState = "ACTIVE";
        public int RequiredWorldSpellEffectId = -1;
        public string ServiceItemDefinitionId = "";
        public string ServiceTargetItemInstanceId = "";
        public int ServiceQuantity = 1;
        public string DialogueVariableId = "";
        public string DialogueValue = "SEEN";
        public string QuestId = "";
        public string QuestExpectedState = "UNSTARTED";
        public string QuestDestinationState = "ACTIVE";
        public string CinematicEventId = "";
        public string CinematicPostAction = "";
        public string CampaignStateId = "";
        public string CampaignExpectedState = "UNSTARTED";
        public string CampaignDestinationState = "ACTIVE";

        /// <summary>
        /// Unity raises OnTriggerEnter only when one of the two colliders involved is a trigger.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (!TriggerOnPlayerContact || !SourceAuthorityAccepted)
            {
                return;
            }

            // The controller is looked up on every qualifying contact rather than cached. If none
            // exists in the scene, the contact is ignored.
            ArenaStartingDungeonPlayableController playable = FindAnyObjectByType<ArenaStartingDungeonPlayableController>();
            if (playable != null && playable.IsPlayerCollider(other))
            {
                playable.HandleUniversalProductRoute(this);
            }
        }
    }
}
