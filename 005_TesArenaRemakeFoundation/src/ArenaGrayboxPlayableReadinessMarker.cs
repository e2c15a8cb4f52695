using UnityEngine;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Small Unity-local marker proving the graybox integration produced a
    /// source-side startable data structure before an editor-only play smoke.
    /// It intentionally copies only aggregate counts and logical legend names;
    /// no Arena asset bytes, mesh arrays, screenshots, or Unity assets are stored.
    /// </summary>
    public sealed class ArenaGrayboxPlayableReadinessMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme is taken from the shared policy constant so readers can recognise this marker
        /// type.
        /// </summary>
        public string Scheme = ArenaRuntimeActivationOwnershipPolicy.PlayableReadinessScheme;
        public string Status = "";
        /// <summary>
        /// Assigned by the builder, not computed here, so it can disagree with the counts below
        /// unless they are filled together.
        /// </summary>
        public bool IsSourceSideReadyForEditorPlayMode;
        /// <summary>
        /// Requested and created are kept apart so a requested but uncreated pawn can be seen.
        /// </summary>
        public bool PlayablePawnRequested;
        public bool PlayablePawnCreated;
        public bool UseChunkMeshes;
        public bool CreateMaterialLegend;
        public int LevelRootCount;
        public int ChunkParentCount;
        public int ChunkMeshObjectCount;
        public int MeshColliderCount;
        public int MeshSourceObjectCount;
        public int GeneratedSceneObjectCount;
        public int MarkerOnlySceneObjectCount;
        public int StandaloneSceneObjectCount;
        public int DoorInteractionCount;
        public int ItemSpawnCount;
        public int TraversalHazardCount;
        public int LevelTransitionCount;
        public int EntitySpawnCount;
        public int PlayerStartCount;
        public int PlayablePawnCount;
        public int MaterialLegendEntryCount;
        public int ReplacementCatalogEntryCount;
        /// <summary>
        /// Accepted and rejected counts are not checked against the entry count in this class.
        /// </summary>
        public int ReplacementCatalogAcceptedCount;
        public int ReplacementCatalogRejectedCount;
        public int ReplacementProfileEntryCount;
        public int ReplacementMaterialKeyCount;
        /// <summary>
        /// Names of critical checks that failed, as a single string; empty is the default.
        /// </summary>
        public string MissingCriticalChecks = "";
        public string DataBoundary = "Unity-local readiness counts and ids only; no Arena asset bytes, converted pixels, mesh arrays, generated input logs, screenshots, or Unity assets";
    }
}
