/*
 * Holds the authored data for one universal product route as a scene component: route kind,
 * expected and destination states, and the service, dialogue, quest, cinematic and campaign
 * parameters. The component acts on its own only when a collider enters its trigger. In that case
 * it looks up the playable controller and passes itself on, and the controller reads these fields.
 * Routes without contact triggering or without accepted source authority stay inert here.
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
        public string StableId = string.Empty;
        public string SourceRecordId = string.Empty;
        public string ExpectedState = "INITIAL";
        public string DestinationState = "ACTIVE";
        public int RequiredWorldSpellEffectId = -1;
        public ArenaUniversalInteractionKindV01 InteractionKind;
        public bool TriggerOnPlayerContact;
        public int EnvironmentalDamage;
        public ArenaUniversalServiceKindV01 ServiceKind;
        public int ServicePrice;
        public bool ServiceRestoresHealth;
        public bool ServiceCuresActiveEffects;
        public long InnRoomDurationMinutes;
        public string ServiceItemDefinitionId = string.Empty;
        public string ServiceTargetItemInstanceId = string.Empty;
        public int ServiceQuantity = 1;
        public string DialogueVariableId = string.Empty;
        public string DialogueValue = "SEEN";
        public string QuestId = string.Empty;
        public string QuestExpectedState = "UNSTARTED";
        public string QuestDestinationState = "ACTIVE";
        public string CinematicEventId = string.Empty;
        public string CinematicPostAction = string.Empty;
        public string CampaignStateId = string.Empty;
        public string CampaignExpectedState = "UNSTARTED";
        public string CampaignDestinationState = "ACTIVE";

        /// <summary>
        /// Unity calls this only when a trigger collider is involved in the contact.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            // Both flags must be set, so authored data without accepted authority never fires on
            // contact.
            if (!TriggerOnPlayerContact || !SourceAuthorityAccepted) return;
            // The scene is searched on every contact, and if several controllers exist, an
            // arbitrary one is used.
            var playable = FindAnyObjectByType<ArenaStartingDungeonPlayableController>();
            if (playable != null && playable.IsPlayerCollider(other))
                playable.HandleUniversalProductRoute(this);
        }
    }

    public enum ArenaUniversalProductRouteKindV02
    {
        Interaction,
        Service,
        Dialogue,
        Quest,
        Cinematic,
        Campaign,
    }
}
