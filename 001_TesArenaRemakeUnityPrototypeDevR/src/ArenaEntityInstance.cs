/*
 * Holds one entity of a compiled population plan as a mutable property bag. String fields start
 * empty and the provenance list starts as an empty array, so unset fields read as empty rather
 * than null.
 */
using System;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One entity (flat, NPC, quest item, service marker) of a compiled population plan.
    /// Serialized into the persistent map as a dynamic entity blueprint.
    /// </summary>
    public sealed class ArenaEntityInstance
    {
        public string SchemaId { get; set; } = "";
        public string StableInstanceId { get; set; } = "";
        public string SourceRecordId { get; set; } = "";
        public string MapId { get; set; } = "";
        public int Level { get; set; }
        public ArenaPopulationCell Cell { get; set; }
        public ArenaPopulationSubcell SubcellPosition { get; set; }
        public float Elevation { get; set; }
        public string Disposition { get; set; } = "";
        /// <summary>
        /// Starts as an empty array and becomes null only if a caller assigns null.
        /// </summary>
        public string[] AuthorityProvenance { get; set; } = Array.Empty<string>();
        public string EntityTemplateId { get; set; } = "";
        /// <summary>
        /// Null means no index was set, while 0 is a valid index, so check HasValue instead of
        /// comparing to zero.
        /// </summary>
        public int? OriginalEntityIndex { get; set; }
        public string SemanticRole { get; set; } = "";
        public string SourceVisualId { get; set; } = "";
        public string PresentationDisposition { get; set; } = "";
        public string ActivationState { get; set; } = "";
        public string PersistenceProfileId { get; set; } = "";
        public string RuntimeAction { get; set; } = "";
    }
}
