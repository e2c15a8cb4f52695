/*
 * Holds a hazard's id, source, kind and a damage rate that defaults to 10; it has no behavior.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxTraversalHazard : MonoBehaviour
    {
        public string Id = "";
        public string Source = "";
        public string Kind = "";
        public float DamagePerSecond = 10.0f;
    }
}
