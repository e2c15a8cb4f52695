/*
 * Tags a spawn point with an id and source string; it has no behavior.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxEntitySpawnMarker : MonoBehaviour
    {
        public string Id = "";
        public string Source = "";
    }
}
