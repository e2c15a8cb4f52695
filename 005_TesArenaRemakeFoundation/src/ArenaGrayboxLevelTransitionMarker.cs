/*
 * Tags an exit or transition. ArenaGrayboxFirstDungeonObjectiveState.MarkExitReached records its
 * Id.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxLevelTransitionMarker : MonoBehaviour
    {
        public string Id = "";
        public string Source = "";
        public string Kind = "";
    }
}
