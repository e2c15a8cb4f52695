/*
 * Holds one material's legend row: key, role, object and mesh counts, resolution mode and a hash
 * string. It has no behavior.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxMaterialLegendEntry : MonoBehaviour
    {
        public string MaterialKey = "";
        public string MaterialRole = "";
        public int SceneObjectCount;
        public int MeshBufferCount;
        public int MeshSourceObjectCount;
        public string MaterialResolutionMode = "";
        public string StableHash = "";
    }
}
