using UnityEngine;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Unity-local proof that a portable replacement catalog was decoded and
    /// converted into graybox material keys.  It records aggregate counts and
    /// accepted/rejected logical entries only; never Arena bytes, texture pixels,
    /// mesh data, screenshots, generated input logs, or unpacked archives.
    /// </summary>
    public sealed class ArenaGrayboxReplacementCatalogValidationMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme constant shared through the policy class.
        /// </summary>
        public string Scheme = ArenaRuntimeActivationOwnershipPolicy.ReplacementCatalogValidationScheme;
        public string ProfileScheme = "";
        public string ProfileFilename = "";
        /// <summary>
        /// Hash of the profile path is kept instead of the path.
        /// </summary>
        public string ProfilePathSha256 = "";
        public int EntryCount;
        public int AcceptedCount;
        public int RejectedCount;
        public int ReplacementMaterialKeyCount;
        /// <summary>
        /// ProfileEntryCount counts only the profile's entries; EntryCount is a separate field.
        /// </summary>
        public int ProfileEntryCount;
        /// <summary>
        /// Set when profile pairs were merged with entries typed in the inspector.
        /// </summary>
        public bool ProfileMergedWithInspectorEntries;
        public string AcceptedOriginalFilenames = "";
        /// <summary>
        /// Rejected entries are packed into one string alongside their reasons as the writer
        /// formats them.
        /// </summary>
        public string RejectedEntries = "";
        public string DataBoundary = "Unity-local replacement catalog metadata only; optional local-install profile supplies original filename -> portable replacement path pairs for logical material selection but no Arena asset bytes, converted pixels, mesh arrays, source_cache paths, generated input logs, screenshots, unpacked archives, or committed Unity assets";
    }
}
