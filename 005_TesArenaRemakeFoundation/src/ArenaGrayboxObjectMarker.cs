/*
 * Tags a graybox scene object with string metadata: its id, kind, source, component kinds and how
 * its material was chosen.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxObjectMarker : MonoBehaviour
    {
        public string Id = "";
        public string Kind = "";
        public string Source = "";
        public string ComponentKinds = "";
        public string MaterialKey = "";
        public string MaterialRole = "";
        public string MaterialResolutionMode = "";
    }
}
