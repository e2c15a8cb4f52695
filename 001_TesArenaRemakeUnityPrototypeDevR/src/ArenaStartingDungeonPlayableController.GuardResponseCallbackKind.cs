/*
 * Adds a private byte-sized enum to the playable controller that separates "no guard response
 * callback" from two named callback kinds.
 */
#nullable enable

using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        private enum GuardResponseCallbackKindV01 : byte
        {
            None = 0,
            LethalCitizenViolence = 1,
            NoticedTheft = 2,
        }
    }
}
