/*
 * Declares a byte-sized guard response callback kind nested inside the playable controller, and a
 * public population interaction kind whose six members carry explicit values 0 through 5.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        private enum GuardResponseCallbackKindV01 : byte
        {
            None = 0,
            LethalCitizenViolence = 1,
        }
    }

    public enum ArenaPopulationInteractionKind
    {
        Container = 0,
        FixedItem = 1,
        ServiceNpc = 2,
        TriggerHook = 3,
        CitizenNpc = 4,
        QuestItemAnchor = 5
    }
}
