/*
 * A plain component holding the identifying strings shown for a map: id, schema, package and
 * source descriptor hashes, unresolved summary and data boundary.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class NormalizedMapIdentityPanel : MonoBehaviour
    {
        public string MapId = "";
        public string SchemaId = "";
        public string PackageSha256 = "";
        public string SourceDescriptorSha256 = "";
        public string UnresolvedSummary = "";
        public string DataBoundary = "";
    }
}
